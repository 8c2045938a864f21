/*
 * Converts between the client's own patient, exam, device-setting and live-consultation models and
 * the WingInterfaceLibrary DTOs and protocol messages, in both directions. Patient data travels as
 * flat DataItemDTO key/value lists: RenderPatientInfo and RenderPatientScanInfo write them, and
 * ConvertQueryExamInfoResultTovCloudExamInfo and ConvertConsultationDetailDTOTovCloudExamInfo read
 * the same string keys back, so a key renamed on one side drops that value on the other. Settings
 * trees are walked recursively by runtime type tests. Live-consultation results are flattened into
 * one ConsultationInfo holding a member per logged-in user and a single TerminalInfo. The only
 * shared state read is vCloudServerConfig.Instance.PatientType, which picks the human or animal
 * key set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.AfterSales.Converters;
using Alsaren.vCloud.Common.FIS.AfterSales.Model;
using Alsaren.vCloud.Common.FIS.Consultation;
using Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite;
using Alsaren.vCloud.Common.FIS.LiveVideos;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.Protocol.Infrastructures;
using Alsaren.vCloud.Protocol.Messages.Client.LiveTalking;
using Alsaren.vCloud.Protocol.Messages.Live;
using WingInterfaceLibrary.DTO.Common;
using WingInterfaceLibrary.Enum;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.Request.Device;
using WingInterfaceLibrary.Result.Examine;
using WingInterfaceLibrary.DTO.Record;
using WingInterfaceLibrary.DTO.Consultation;
using WingInterfaceLibrary.DTO.Device;
using WingInterfaceLibrary.DTO.RemoteParameters;
using DevicePrinterParameterDTO = WingInterfaceLibrary.DTO.Device.DevicePrinterParameterDTO;

namespace Alsaren.vCloud.Common.FIS.Helper
{
    /// <summary>
    /// Holds no fields; every method builds new objects from its arguments and keeps nothing
    /// between calls, so the conversions can be called in any order and from several places at
    /// once. Most methods return null for a null argument. Parse failures are logged or ignored
    /// rather than thrown.
    /// </summary>
    internal static class DTOConverter
    {
        /// <summary>
        /// Builds the flat patient key/value list sent to the server. The key set comes from
        /// vCloudServerConfig.Instance.PatientType: human keys such as Name, Sex and ID, or animal
        /// keys prefixed AnimalInfo plus Species and Breed. A field is added only when it holds a
        /// value, so the list can be empty, and a PatientType with no case here also yields an
        /// empty list. Name, phone, identity card and insurance code go through
        /// Base64CryptionHelper.EncryptIndependent; ages, dates and ids are stored as plain
        /// strings. patientInfo must not be null; a null or blank examId is simply left out.
        /// </summary>
        internal static List<DataItemDTO> RenderPatientInfo(PatientScanInfo patientInfo, string examId)
        {
            var dataItemList = new List<DataItemDTO>();

            // The branch is chosen by the global configuration, not by anything on patientInfo, so
            // the same input renders different keys for a human or an animal organization.
            switch (vCloudServerConfig.Instance.PatientType)
            {
                case OrganizationPatientTypeEnum.PatientType:
                    // showName stays empty when both name parts are blank, and the Name entry is
                    // then not added at all.
                    var showName = string.Empty;
                    // Exactly one part present: that part is used alone, trimmed of surrounding
                    // whitespace.
                    if (!string.IsNullOrWhiteSpace(patientInfo.FirstName) && string.IsNullOrWhiteSpace(patientInfo.LastName))
                    {
                        showName = patientInfo.FirstName.Trim();
                    }
                    else if (string.IsNullOrWhiteSpace(patientInfo.FirstName) && !string.IsNullOrWhiteSpace(patientInfo.LastName))
                    {
                        showName = patientInfo.LastName.Trim();
                    }
                    else if (!string.IsNullOrWhiteSpace(patientInfo.FirstName) && !string.IsNullOrWhiteSpace(patientInfo.LastName))
                    {
                        // Both parts present: if either contains a character checked by
                        // IsContainChinese, the trimmed parts are joined with no separator;
                        // otherwise they are joined with one space. Example: FirstName " x " and
                        // LastName "y" give "x y".
                        if (IsContainChinese(patientInfo.FirstName) || IsContainChinese(patientInfo.LastName))
                        {
                            showName = patientInfo.FirstName.Trim() + patientInfo.LastName.Trim();
                        }
                        else
                        {
                            showName = patientInfo.FirstName.Trim() + " " + patientInfo.LastName.Trim();
                        }                        
                    }

                    if (!string.IsNullOrWhiteSpace(showName))
                    {
                        // The encrypted name goes under the key Name, the key
                        // ConvertConsultationDetailDTOTovCloudExamInfo reads back for human
                        // patients.
                        dataItemList.Add(new DataItemDTO { Key = "Name", Value = Base64CryptionHelper.EncryptIndependent(showName) });
                    }
                    // Phone, identity card and insurance code follow the same rule as the name:
                    // skipped when blank, encrypted when present.
                    if (!string.IsNullOrWhiteSpace(patientInfo.Phone))
                    {
                        dataItemList.Add(new DataItemDTO { Key = "Phone", Value = Base64CryptionHelper.EncryptIndependent(patientInfo.Phone) });
                    }
                    if (!string.IsNullOrWhiteSpace(patientInfo.IdentityCard))
                    {
                        dataItemList.Add(new DataItemDTO { Key = "IdentityCard", Value = Base64CryptionHelper.EncryptIndependent(patientInfo.IdentityCard) });
                    }
                    if (!string.IsNullOrWhiteSpace(patientInfo.InsuranceCode))
                    {
                        dataItemList.Add(new DataItemDTO { Key = "InsuranceCode", Value = Base64CryptionHelper.EncryptIndependent(patientInfo.InsuranceCode) });
                    }
                    // AgeUnits is written as the enum name, which GetAgeInfo parses back to decide
                    // which age keys to read. Example: unit YearMonth with AgeYears 3 and
                    // AgeMonths 2 adds AgeUnits "YearMonth", AgeYear "3" and AgeMonth "2".
                    if (patientInfo.AgeUnit.HasValue)
                    {
                        dataItemList.Add(new DataItemDTO { Key = "AgeUnits", Value = patientInfo.AgeUnit.Value.ToString() });
                        if (patientInfo.AgeUnit.HasValue)
                        {
                            // Each unit writes the pair of values GetAgeInfo expects for it; a
                            // unit with no case here, such as Week, adds only the AgeUnits entry
                            // and no age values.
                            switch (patientInfo.AgeUnit.Value)
                            {
                                // Year writes only AgeYear; any months held on patientInfo are not
                                // sent.
                                case AgeUnitsEnum.Year:
                                    dataItemList.Add(new DataItemDTO { Key = "AgeYear", Value = patientInfo.AgeYears.ToString() });
                                    break;
                                case AgeUnitsEnum.YearMonth:
                                    dataItemList.Add(new DataItemDTO { Key = "AgeYear", Value = patientInfo.AgeYears.ToString() });
                                    dataItemList.Add(new DataItemDTO { Key = "AgeMonth", Value = patientInfo.AgeMonths.ToString() });
                                    break;
                                // Month is stored as months plus weeks, not as months alone,
                                // matching the Month case in GetAgeInfo.
                                case AgeUnitsEnum.Month:
                                    dataItemList.Add(new DataItemDTO { Key = "AgeMonth", Value = patientInfo.AgeMonths.ToString() });
                                    dataItemList.Add(new DataItemDTO { Key = "AgeWeek", Value = patientInfo.AgeWeeks.ToString() });
                                    break;
                                // MonthWeekDay stores weeks and days only; no month value is
                                // written for this unit.
                                case AgeUnitsEnum.MonthWeekDay:
                                    dataItemList.Add(new DataItemDTO { Key = "AgeWeek", Value = patientInfo.AgeWeeks.ToString() });
                                    dataItemList.Add(new DataItemDTO { Key = "AgeDay", Value = patientInfo.AgeDays.ToString() });
                                    break;
                            }
                        }
                    }
                    // Only the date is kept, formatted yyyy-MM-dd, so any time of day is dropped;
                    // ConvertConsultationDetailDTOTovCloudExamInfo reads it back with
                    // DateTime.TryParse.
                    if (patientInfo.Birthday.HasValue)
                    {
                        dataItemList.Add(new DataItemDTO { Key = "Birthday", Value = patientInfo.Birthday.Value.ToString("yyyy-MM-dd") });
                    }
                    // IsMale null means unknown and no Sex entry is written; true or false write
                    // the PatientGenderEnum name, which ConvertPatientGenderEnumStringToGenderType
                    // turns back into a GenderType.
                    if (patientInfo.IsMale.HasValue)
                    {
                        if (patientInfo.IsMale.Value)
                        {
                            dataItemList.Add(new DataItemDTO { Key = "Sex", Value = PatientGenderEnum.Male.ToString() });
                        }
                        else
                        {
                            dataItemList.Add(new DataItemDTO { Key = "Sex", Value = PatientGenderEnum.Female.ToString() });
                        }
                    }
                    // Patient id and exam id are stored unencrypted, under ID and ExamId.
                    if (!string.IsNullOrWhiteSpace(patientInfo.PatientId))
                    {
                        dataItemList.Add(new DataItemDTO { Key = "ID", Value = patientInfo.PatientId });
                    }
                    if (!string.IsNullOrWhiteSpace(examId))
                    {
                        dataItemList.Add(new DataItemDTO { Key = "ExamId", Value = examId });
                    }
                    break;
                // The animal branch mirrors the human one with AnimalInfo-prefixed keys, adds
                // Species and Breed, and writes no birthday or insurance code.
                case OrganizationPatientTypeEnum.AnimalType:
                    var animalName = string.Empty;
                    // Unlike the human branch, the name parts are not trimmed, and two parts are
                    // joined directly with no space whatever their script. Example: "x" and "y"
                    // give "xy".
                    if (!string.IsNullOrWhiteSpace(patientInfo.FirstName) && string.IsNullOrWhiteSpace(patientInfo.LastName))
                    {
                        animalName = patientInfo.FirstName;
                    }
                    else if (string.IsNullOrWhiteSpace(patientInfo.FirstName) && !string.IsNullOrWhiteSpace(patientInfo.LastName))
                    {
                        animalName = patientInfo.LastName;
                    }
                    else if (!string.IsNullOrWhiteSpace(patientInfo.FirstName) && !string.IsNullOrWhiteSpace(patientInfo.LastName))
                    {
                        animalName = patientInfo.FirstName + patientInfo.LastName;
                    }

                    if (!string.IsNullOrWhiteSpace(animalName))
                    {
                        // The animal name is encrypted the same way as the human name but stored
                        // under AnimalInfoName.
                        dataItemList.Add(new DataItemDTO { Key = "AnimalInfoName", Value = Base64CryptionHelper.EncryptIndependent(animalName) });
                    }
                    if (!string.IsNullOrWhiteSpace(patientInfo.Phone))
                    {
                        dataItemList.Add(new DataItemDTO { Key = "AnimalInfoPhone", Value = Base64CryptionHelper.EncryptIndependent(patientInfo.Phone) });
                    }
                    if (!string.IsNullOrWhiteSpace(patientInfo.IdentityCard))
                    {
                        dataItemList.Add(new DataItemDTO { Key = "AnimalInfoIdentityCard", Value = Base64CryptionHelper.EncryptIndependent(patientInfo.IdentityCard) });
                    }
                    // AnimalDetail is optional; when it is null neither Species nor Breed is
                    // written. Species goes out as the enum name, which
                    // ConvertConsultationDetailDTOTovCloudExamInfo parses with EnumHelper, while
                    // Breed is free text.
                    if (patientInfo.AnimalDetail != null)
                    {
                        if (patientInfo.AnimalDetail.SpeciesEnum.HasValue)
                        {
                            dataItemList.Add(new DataItemDTO { Key = "Species", Value = patientInfo.AnimalDetail.SpeciesEnum.Value.ToString() });
                        }
                        if (!string.IsNullOrWhiteSpace(patientInfo.AnimalDetail.Breed))
                        {
                            dataItemList.Add(new DataItemDTO { Key = "Breed", Value = patientInfo.AnimalDetail.Breed });
                        }
                    }
                    // Same age encoding as the human branch, so GetAgeInfo reads either kind of
                    // list with the same keys.
                    if (patientInfo.AgeUnit.HasValue)
                    {
                        dataItemList.Add(new DataItemDTO { Key = "AgeUnits", Value = patientInfo.AgeUnit.Value.ToString() });
                        if (patientInfo.AgeUnit.HasValue)
                        {
                            switch (patientInfo.AgeUnit.Value)
                            {
                                case AgeUnitsEnum.Year:
                                    dataItemList.Add(new DataItemDTO { Key = "AgeYear", Value = patientInfo.AgeYears.ToString() });
                                    break;
                                case AgeUnitsEnum.YearMonth:
                                    dataItemList.Add(new DataItemDTO { Key = "AgeYear", Value = patientInfo.AgeYears.ToString() });
                                    dataItemList.Add(new DataItemDTO { Key = "AgeMonth", Value = patientInfo.AgeMonths.ToString() });
                                    break;
                                case AgeUnitsEnum.Month:
                                    dataItemList.Add(new DataItemDTO { Key = "AgeMonth", Value = patientInfo.AgeMonths.ToString() });
                                    dataItemList.Add(new DataItemDTO { Key = "AgeWeek", Value = patientInfo.AgeWeeks.ToString() });
                                    break;
                                case AgeUnitsEnum.MonthWeekDay:
                                    dataItemList.Add(new DataItemDTO { Key = "AgeWeek", Value = patientInfo.AgeWeeks.ToString() });
                                    dataItemList.Add(new DataItemDTO { Key = "AgeDay", Value = patientInfo.AgeDays.ToString() });
                                    break;
                            }
                        }
                    }
                    // Sex uses AnimalGenderEnum names here;
                    // ConvertPatientGenderEnumStringToGenderType parses with that enum whenever
                    // the configuration is not PatientType.
                    if (patientInfo.IsMale.HasValue)
                    {
                        if (patientInfo.IsMale.Value)
                        {
                            dataItemList.Add(new DataItemDTO { Key = "AnimalInfoSex", Value = AnimalGenderEnum.Male.ToString() });
                        }
                        else
                        {
                            dataItemList.Add(new DataItemDTO { Key = "AnimalInfoSex", Value = AnimalGenderEnum.Female.ToString() });
                        }
                    }
                    // The animal id uses AnimalInfoID, while ExamId keeps the same key in both
                    // branches.
                    if (!string.IsNullOrWhiteSpace(patientInfo.PatientId))
                    {
                        dataItemList.Add(new DataItemDTO { Key = "AnimalInfoID", Value = patientInfo.PatientId });
                    }
                    if (!string.IsNullOrWhiteSpace(examId))
                    {
                        dataItemList.Add(new DataItemDTO { Key = "ExamId", Value = examId });
                    }
                    break;
            }

            // An unhandled PatientType returns the empty list rather than throwing.
            return dataItemList;
        }

        /// <summary>
        /// True when the name holds at least one character from U+4E00 to U+9FA5, the main CJK
        /// Unified Ideographs block. A new Regex is built on each call. Regex.IsMatch throws on
        /// null, and the only caller reaches this point after both name parts have passed
        /// IsNullOrWhiteSpace.
        /// </summary>
        private static bool IsContainChinese(string name)
        {
            System.Text.RegularExpressions.Regex rex = new System.Text.RegularExpressions.Regex(@"[\u4e00-\u9fa5]");
            return rex.IsMatch(name);
        }

        /// <summary>
        /// Groups the non-identity scan data into PatientInfoExt sections tagged by
        /// PatientScanType: BaseInfo, Routine, Obstetrics, Gynaecology, Urology and Heart, always
        /// in that order. A section is added only when at least one of its fields holds a value, so
        /// a patient with no extra data yields an empty list, never null. The type strings and item
        /// keys must match the ones ConvertQueryExamInfoResultTovCloudExamInfo looks for when
        /// reading sections back. patientInfo must not be null.
        /// </summary>
        internal static List<PatientInfoExt> RenderPatientScanInfo(PatientScanInfo patientInfo)
        {
            var patientInfoExtList = new List<PatientInfoExt>();

            // The outer test makes sure the BaseInfo section is created only when at least one of
            // its three names is set, so it is never sent with empty Content.
            if (!string.IsNullOrWhiteSpace(patientInfo.Operator)
                || !string.IsNullOrWhiteSpace(patientInfo.AttendingDoctor)
                || !string.IsNullOrWhiteSpace(patientInfo.RefDr))
            {
                var patientInfoExt = new PatientInfoExt
                {
                    PatientScanType = "BaseInfo",
                    Content = new List<DataItemDTO>()
                };
                // The three names are plain text and are copied unencrypted; each is added only
                // when non-blank.
                if (!string.IsNullOrWhiteSpace(patientInfo.Operator))
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "Operator", Value = patientInfo.Operator });
                }
                if (!string.IsNullOrWhiteSpace(patientInfo.AttendingDoctor))
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "AttendingDoctor", Value = patientInfo.AttendingDoctor });
                }
                if (!string.IsNullOrWhiteSpace(patientInfo.RefDr))
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "RefDr", Value = patientInfo.RefDr });
                }
                patientInfoExtList.Add(patientInfoExt);
            }

            // The Routine section is created only when Height or Weight is set.
            if (patientInfo.Height.HasValue || patientInfo.Weight.HasValue)
            {
                var patientInfoExt = new PatientInfoExt();
                patientInfoExt.PatientScanType = "Routine";
                patientInfoExt.Content = new List<DataItemDTO>();
                if (patientInfo.Height.HasValue)
                {
                    // Height and Weight pass through double before ToString, and the reading side
                    // parses them with float.TryParse. Both steps use the current culture, so
                    // writer and reader need the same decimal separator for the value to come
                    // back.
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "Height", Value = ((double)(patientInfo.Height.Value)).ToString() });
                }
                if (patientInfo.Weight.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "Weight", Value = ((double)patientInfo.Weight.Value).ToString() });
                }
                patientInfoExtList.Add(patientInfoExt);
            }

            // Each specialty helper returns null for a null or empty block, so only populated
            // sections are appended, in the fixed order obstetric, gynaecology, urology, heart.
            var obPatientInfoExt = RenderPatientOBInfo(patientInfo.PatientObInfo);
            if (obPatientInfoExt != null)
            {
                patientInfoExtList.Add(obPatientInfoExt);
            }
            var gynPatientInfoExt = RenderPatientGYNInfo(patientInfo.PatientGynInfo);
            if (gynPatientInfoExt != null)
            {
                patientInfoExtList.Add(gynPatientInfoExt);
            }
            var urPatientInfoExt = RenderPatientURInfo(patientInfo.PatientUrInfo);
            if (urPatientInfoExt != null)
            {
                patientInfoExtList.Add(urPatientInfoExt);
            }
            var heartPatientInfoExt = RenderPatientHeartInfo(patientInfo.PatientHeartInfo);
            if (heartPatientInfoExt != null)
            {
                patientInfoExtList.Add(heartPatientInfoExt);
            }

            return patientInfoExtList;
        }

        /// <summary>
        /// Turns obstetric data into an Obstetrics section, or null when the block is null or
        /// CheckPatientOBInfoIsEmpty finds nothing set. Counts are written with ToString, and every
        /// date, including LMP and EstimateDueDate, as yyyy-MM-dd HH:mm:ss, which DateTime.TryParse
        /// reads back on the receiving side. GestationalAgeOriginEnum goes out by its enum name
        /// under the key GestationalAgeOrigin.
        /// </summary>
        private static PatientInfoExt RenderPatientOBInfo(PatientOBScanInfo patientObInfo)
        {
            if (patientObInfo != null)
            {
                // Returning null here instead of an empty section keeps RenderPatientScanInfo from
                // appending a section with no items.
                if (CheckPatientOBInfoIsEmpty(patientObInfo))
                {
                    return null;
                }

                var patientInfoExt = new PatientInfoExt();
                patientInfoExt.PatientScanType = "Obstetrics";
                patientInfoExt.Content = new List<DataItemDTO>();
                if (patientObInfo.AB.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "AB", Value = patientObInfo.AB.Value.ToString() });
                }
                // Ectopic is free text and is written only when it holds non-whitespace
                // characters.
                if (!string.IsNullOrWhiteSpace(patientObInfo.Ectopic))
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "Ectopic", Value = patientObInfo.Ectopic });
                }
                if (patientObInfo.Gravida.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "Gravida", Value = patientObInfo.Gravida.Value.ToString() });
                }
                if (patientObInfo.LMP.HasValue)
                {
                    // Dates keep their time of day here, unlike the date-only Birthday in
                    // RenderPatientInfo.
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "LMP", Value = patientObInfo.LMP.Value.ToString("yyyy-MM-dd HH:mm:ss") });
                }
                if (patientObInfo.Para.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "Para", Value = patientObInfo.Para.Value.ToString() });
                }
                if (patientObInfo.LastExamDate.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "LastExamDate", Value = patientObInfo.LastExamDate.Value.ToString("yyyy-MM-dd HH:mm:ss") });
                }
                if (patientObInfo.LGA.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "LGA", Value = patientObInfo.LGA.Value.ToString() });
                }
                if (patientObInfo.IVF.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "IVF", Value = patientObInfo.IVF.Value.ToString("yyyy-MM-dd HH:mm:ss") });
                }                
                if (patientObInfo.OospermForm.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "OospermForm", Value = patientObInfo.OospermForm.Value.ToString("yyyy-MM-dd HH:mm:ss") });
                }
                if (patientObInfo.BBT.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "BBT", Value = patientObInfo.BBT.Value.ToString("yyyy-MM-dd HH:mm:ss") });
                }
                if (patientObInfo.FetusNumber.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "FetusNumber", Value = patientObInfo.FetusNumber.Value.ToString() });
                }
                if (patientObInfo.EstimateDueDate.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "EstimateDueDate", Value = patientObInfo.EstimateDueDate.Value.ToString("yyyy-MM-dd HH:mm:ss") });
                }
                if (patientObInfo.GestationalAge.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "GestationalAge", Value = patientObInfo.GestationalAge.Value.ToString() });
                }
                // Comparing the nullable enum with null is the same test as HasValue. The key
                // drops the Enum suffix, and the reader maps the name back to both the enum and
                // the numeric GestationalAgeOrigin field.
                if (patientObInfo.GestationalAgeOriginEnum != null)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "GestationalAgeOrigin", Value = patientObInfo.GestationalAgeOriginEnum.Value.ToString() });
                }
                return patientInfoExt;
            }

            return null;
        }

        /// <summary>
        /// Returns false as soon as any obstetric field holds a value, and true only when every
        /// field checked is unset or, for Ectopic, blank. It has no side effects, so the order of
        /// checks affects only speed. A field added to PatientOBScanInfo and to RenderPatientOBInfo
        /// must also be tested here, or a block holding only that field counts as empty and is
        /// dropped.
        /// </summary>
        private static bool CheckPatientOBInfoIsEmpty(PatientOBScanInfo patientObInfo)
        {
            if (patientObInfo == null)
            {
                return true;
            }

            if (patientObInfo.FetusNumber.HasValue)
            {
                return false;
            }
            if (patientObInfo.BBT.HasValue)
            {
                return false;
            }
            if (patientObInfo.EstimateDueDate.HasValue)
            {
                return false;
            }
            if (patientObInfo.GestationalAge.HasValue)
            {
                return false;
            }
            if (patientObInfo.GestationalAgeOrigin.HasValue)
            {
                return false;
            }
            if (patientObInfo.GestationalAgeOriginEnum.HasValue)
            {
                return false;
            }
            if (patientObInfo.LastExamDate.HasValue)
            {
                return false;
            }
            if (patientObInfo.LGA.HasValue)
            {
                return false;
            }
            if (patientObInfo.IVF.HasValue)
            {
                return false;
            }
            if (patientObInfo.OospermForm.HasValue)
            {
                return false;
            }
            if (patientObInfo.AB.HasValue)
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(patientObInfo.Ectopic))
            {
                return false;
            }
            if (patientObInfo.Gravida.HasValue)
            {
                return false;
            }
            if (patientObInfo.LMP.HasValue)
            {
                return false;
            }
            if (patientObInfo.Para.HasValue)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same pattern as the obstetric section for the five shared fields AB, Ectopic, Gravida,
        /// LMP and Para, tagged Gynaecology. Returns null for a null block or one with nothing set.
        /// LMP keeps the time of day in yyyy-MM-dd HH:mm:ss.
        /// </summary>
        private static PatientInfoExt RenderPatientGYNInfo(PatientGYNScanInfo patientGYNInfo)
        {
            if (patientGYNInfo != null)
            {
                if (CheckPatientGYNInfoIsEmpty(patientGYNInfo))
                {
                    return null;
                }

                var patientInfoExt = new PatientInfoExt();
                patientInfoExt.PatientScanType = "Gynaecology";
                patientInfoExt.Content = new List<DataItemDTO>();
                if (patientGYNInfo.AB.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "AB", Value = patientGYNInfo.AB.Value.ToString() });
                }
                if (!string.IsNullOrWhiteSpace(patientGYNInfo.Ectopic))
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "Ectopic", Value = patientGYNInfo.Ectopic });
                }
                if (patientGYNInfo.Gravida.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "Gravida", Value = patientGYNInfo.Gravida.Value.ToString() });
                }
                if (patientGYNInfo.LMP.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "LMP", Value = patientGYNInfo.LMP.Value.ToString("yyyy-MM-dd HH:mm:ss") });
                }
                if (patientGYNInfo.Para.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "Para", Value = patientGYNInfo.Para.Value.ToString() });
                }
                return patientInfoExt;
            }

            return null;
        }

        /// <summary>
        /// True when none of AB, Gravida, LMP and Para is set and Ectopic is blank; the test must
        /// cover every field RenderPatientGYNInfo writes.
        /// </summary>
        private static bool CheckPatientGYNInfoIsEmpty(PatientGYNScanInfo patientGYNInfo)
        {
            if (patientGYNInfo == null)
            {
                return true;
            }

            if (patientGYNInfo.AB.HasValue)
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(patientGYNInfo.Ectopic))
            {
                return false;
            }
            if (patientGYNInfo.Gravida.HasValue)
            {
                return false;
            }
            if (patientGYNInfo.LMP.HasValue)
            {
                return false;
            }
            if (patientGYNInfo.Para.HasValue)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the Urology section from PPSACoefficient and PSA, widening each to double before
        /// ToString; the reader parses them back with float.TryParse. Returns null for a null block
        /// or one with both values unset.
        /// </summary>
        private static PatientInfoExt RenderPatientURInfo(PatientURScanInfo patientURInfo)
        {
            if (patientURInfo != null)
            {
                if (CheckPatientURInfoIsEmpty(patientURInfo))
                {
                    return null;
                }

                var patientInfoExt = new PatientInfoExt();
                patientInfoExt.PatientScanType = "Urology";
                patientInfoExt.Content = new List<DataItemDTO>();
                if (patientURInfo.PPSACoefficient.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "PPSACoefficient", Value = ((double)patientURInfo.PPSACoefficient.Value).ToString() });
                }
                if (patientURInfo.PSA.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "PSA", Value = ((double)patientURInfo.PSA.Value).ToString() });
                }
                return patientInfoExt;
            }

            return null;
        }

        /// <summary>
        /// True only when both PPSACoefficient and PSA are null.
        /// </summary>
        private static bool CheckPatientURInfoIsEmpty(PatientURScanInfo patientURInfo)
        {
            if (patientURInfo == null)
            {
                return true;
            }

            if (patientURInfo.PPSACoefficient.HasValue)
            {
                return false;
            }
            if (patientURInfo.PSA.HasValue)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the Heart section from HighPR, LowPR and HR, each written with ToString and read
        /// back with int.TryParse. Returns null for a null block or one with all three unset.
        /// </summary>
        private static PatientInfoExt RenderPatientHeartInfo(PatientHeartInfo patientHeartInfo)
        {
            if (patientHeartInfo != null)
            {
                if (CheckPatientHeartInfoIsEmpty(patientHeartInfo))
                {
                    return null;
                }

                var patientInfoExt = new PatientInfoExt();
                patientInfoExt.PatientScanType = "Heart";
                patientInfoExt.Content = new List<DataItemDTO>();
                if (patientHeartInfo.HighPR.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "HighPR", Value = patientHeartInfo.HighPR.Value.ToString() });
                }
                if (patientHeartInfo.LowPR.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "LowPR", Value = patientHeartInfo.LowPR.Value.ToString() });
                }
                if (patientHeartInfo.HR.HasValue)
                {
                    patientInfoExt.Content.Add(new DataItemDTO { Key = "HR", Value = patientHeartInfo.HR.Value.ToString() });
                }
                return patientInfoExt;
            }

            return null;
        }

        /// <summary>
        /// True only when HighPR, LowPR and HR are all null.
        /// </summary>
        private static bool CheckPatientHeartInfoIsEmpty(PatientHeartInfo patientHeartInfo)
        {
            if (patientHeartInfo == null)
            {
                return true;
            }

            if (patientHeartInfo.HighPR.HasValue)
            {
                return false;
            }
            if (patientHeartInfo.LowPR.HasValue)
            {
                return false;
            }
            if (patientHeartInfo.HR.HasValue)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps a stored sex string to GenderType. The enum used for parsing depends on the global
        /// PatientType: PatientGenderEnum for PatientType, AnimalGenderEnum for AnimalType and for
        /// any other value, because isPatientType starts false. Blank input, a name EnumHelper does
        /// not recognize, an enum value with no case below, and any exception from EnumHelper all
        /// end as Undefined, the exception also being logged. Example: a string EnumHelper parses
        /// to PatientGenderEnum.Male yields GenderType.Male under a human organization.
        /// </summary>
        private static GenderType ConvertPatientGenderEnumStringToGenderType(string sex)
        {
            var isPatientType = false;

            switch (vCloudServerConfig.Instance.PatientType)
            {
                case OrganizationPatientTypeEnum.PatientType:
                    isPatientType = true;
                    break;
                case OrganizationPatientTypeEnum.AnimalType:
                    isPatientType = false;
                    break;
            }

            // Checked after the switch but before any parsing, so a blank value never reaches
            // EnumHelper.
            if (string.IsNullOrWhiteSpace(sex))
            {
                return GenderType.Undefined;
            }

            if (isPatientType)
            {
                try
                {
                    var result = EnumHelper.GetEnumByString<PatientGenderEnum>(sex);
                    if (result.HasValue)
                    {
                        switch (result.Value)
                        {
                            // Unknow maps to Undefined, the same result as a missing value, so
                            // callers cannot tell the two apart.
                            case PatientGenderEnum.Unknow:
                                return GenderType.Undefined;
                            case PatientGenderEnum.Male:
                                return GenderType.Male;
                            case PatientGenderEnum.Female:
                                return GenderType.Female;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError(string.Format("ConvertPatientGenderEnumStringToPatientGenderType Error:{0}", ex));
                    return GenderType.Undefined;
                }
            }
            else
            {
                try
                {
                    var result = EnumHelper.GetEnumByString<AnimalGenderEnum>(sex);
                    if (result.HasValue)
                    {
                        switch (result.Value)
                        {
                            // The animal enum spells the unknown member Unknown, unlike
                            // PatientGenderEnum; both map to Undefined.
                            case AnimalGenderEnum.Unknown:
                                return GenderType.Undefined;
                            case AnimalGenderEnum.Male:
                                return GenderType.Male;
                            case AnimalGenderEnum.Female:
                                return GenderType.Female;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLineError(string.Format("ConvertPatientGenderEnumStringToPatientGenderType Error:{0}", ex));
                    return GenderType.Undefined;
                }
            }

            // Reached when EnumHelper returns no value or a value with no case above.
            return GenderType.Undefined;
        }

        /// <summary>
        /// Rebuilds a vCloudExamInfo from a server exam query. The patient name goes into LastName
        /// only, sex is reduced to IsMale, and ages and the PatientInfoExtList sections written by
        /// RenderPatientScanInfo are parsed back field by field. A value that fails to parse leaves
        /// its field unset instead of failing the whole conversion. Returns null, after logging,
        /// when result is null.
        /// </summary>
        internal static vCloudExamInfo ConvertQueryExamInfoResultTovCloudExamInfo(QueryExamInfoResult result)
        {
            if (result == null)
            {
                Logger.WriteLineError("ConvertQueryExamInfoResultTovCloudExamPatientDetailInfo Error,QueryExamInfoResult is null ");
                return null;
            }

            var gender = ConvertPatientGenderEnumStringToGenderType(result.PatientSex);
            bool? isMale = null;
            // Undefined becomes null, so an unknown sex comes back as IsMale null and
            // RenderPatientInfo would then write no Sex entry.
            if (gender == GenderType.Undefined)
            {
                isMale = null;
            }
            else if (gender == GenderType.Male)
            {
                isMale = true;
            }
            else
            {
                isMale = false;
            }

            // The whole patient name goes into LastName with FirstName left unset;
            // RenderPatientInfo would later emit it, trimmed, as Name. Only ExamCode and
            // PatientCode are filled in ExamPairInfo.
            var vCloudExamInfo = new vCloudExamInfo(
                new PatientScanInfo()
                {
                    CreateTime = result.CreateTime,
                    LastName = result.PatientName,
                    IsMale = isMale
                },
                new ExamPairInfo("", "", result.ExamCode, result.PatientCode),
                result.ExamStatus);

            // The AgeUnits entry decides which age keys GetAgeInfo reads. When it is missing,
            // enumInfo is null and the null-conditional passes null on to EnumHelper.
            if (result.PatientAgeInfo != null)
            {
                var enumInfo = result.PatientAgeInfo.FirstOrDefault(x => x.Key == "AgeUnits");
                var unitsEnum = EnumHelper.GetEnumByString<AgeUnitsEnum>(enumInfo?.Value);

                GetAgeInfo(result.PatientAgeInfo, vCloudExamInfo, unitsEnum);
            }

            // Sections are matched by exact, case-sensitive PatientScanType strings; an unknown
            // type or a section with null Content is skipped.
            if (result.PatientInfoExtList != null)
            {
                // Within a section, unlisted keys are ignored and a repeated key overwrites the
                // earlier value, so the last occurrence wins.
                foreach (var patientInfoExt in result.PatientInfoExtList)
                {
                    if (patientInfoExt.PatientScanType == "BaseInfo")
                    {
                        if (patientInfoExt.Content != null)
                        {
                            foreach (var dataItem in patientInfoExt.Content)
                            {
                                // BaseInfo names are copied as text with no parsing, including
                                // empty strings.
                                if (dataItem.Key == "Operator")
                                {
                                    vCloudExamInfo.PatientScanInfo.Operator = dataItem.Value;
                                }
                                else if (dataItem.Key == "AttendingDoctor")
                                {
                                    vCloudExamInfo.PatientScanInfo.AttendingDoctor = dataItem.Value;
                                }
                                else if (dataItem.Key == "RefDr")
                                {
                                    vCloudExamInfo.PatientScanInfo.RefDr = dataItem.Value;
                                }
                            }
                        }
                    }
                    else if (patientInfoExt.PatientScanType == "Routine")
                    {
                        if (patientInfoExt.Content != null)
                        {
                            foreach (var dataItem in patientInfoExt.Content)
                            {
                                if (dataItem.Key == "Height")
                                {
                                    float height;
                                    // float.TryParse uses the current culture; a value that fails
                                    // to parse leaves Height unset instead of setting it to 0.
                                    if (float.TryParse(dataItem.Value, out height))
                                    {
                                        vCloudExamInfo.PatientScanInfo.Height = height;
                                    }
                                }
                                else if (dataItem.Key == "Weight")
                                {
                                    float weight;
                                    if (float.TryParse(dataItem.Value, out weight))
                                    {
                                        vCloudExamInfo.PatientScanInfo.Weight = weight;
                                    }
                                }
                            }
                        }
                    }
                    else if (patientInfoExt.PatientScanType == "Obstetrics")
                    {
                        if (patientInfoExt.Content != null)
                        {
                            // A fresh block is assigned for each Obstetrics section, so a second
                            // section of the same type replaces the first rather than merging with
                            // it.
                            vCloudExamInfo.PatientScanInfo.PatientObInfo = new PatientOBScanInfo();
                            foreach (var dataItem in patientInfoExt.Content)
                            {
                                // GestationalAgeOrigin sets two fields: the parsed enum, and a
                                // numeric code from the switch below. An enum value with no case
                                // leaves the numeric field unset while the enum field still holds
                                // it. A parse exception is logged and skipped, so the remaining
                                // keys still convert.
                                if (dataItem.Key == "GestationalAgeOrigin")
                                {
                                    try
                                    {
                                        var gestationalAgeOrigin = EnumHelper.GetEnumByString<GestationalAgeOriginEnum>(dataItem.Value);
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.GestationalAgeOriginEnum = gestationalAgeOrigin;
                                        if (gestationalAgeOrigin.HasValue)
                                        {
                                            switch (gestationalAgeOrigin.Value)
                                            {
                                                case GestationalAgeOriginEnum.None:
                                                    vCloudExamInfo.PatientScanInfo.PatientObInfo.GestationalAgeOrigin = 0;
                                                    break;
                                                case GestationalAgeOriginEnum.Manual:
                                                    vCloudExamInfo.PatientScanInfo.PatientObInfo.GestationalAgeOrigin = 5;
                                                    break;
                                                case GestationalAgeOriginEnum.AID:
                                                    vCloudExamInfo.PatientScanInfo.PatientObInfo.GestationalAgeOrigin = 4;
                                                    break;
                                                case GestationalAgeOriginEnum.TVLMP:
                                                    vCloudExamInfo.PatientScanInfo.PatientObInfo.GestationalAgeOrigin = 2;
                                                    break;
                                                case GestationalAgeOriginEnum.FirstCycleTVLMP:
                                                    vCloudExamInfo.PatientScanInfo.PatientObInfo.GestationalAgeOrigin = 1;
                                                    break;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.WriteLineError(string.Format("Convert GestationalAgeOrigin Error,the value is {0},Error Message:{1}", dataItem.Value, ex));
                                    }
                                }
                                else if (dataItem.Key == "LastExamDate")
                                {
                                    DateTime lastExamDate;
                                    // Dates were written as yyyy-MM-dd HH:mm:ss, a form
                                    // DateTime.TryParse accepts; an unparseable value leaves the
                                    // field unset.
                                    if (DateTime.TryParse(dataItem.Value, out lastExamDate))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.LastExamDate = lastExamDate;
                                    }
                                }
                                else if (dataItem.Key == "LGA")
                                {
                                    int lga;
                                    // Whole-number fields such as LGA, GestationalAge,
                                    // FetusNumber, Gravida, Para and AB use int.TryParse, so a
                                    // decimal or out-of-range text leaves them unset.
                                    if (int.TryParse(dataItem.Value, out lga))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.LGA = lga;
                                    }
                                }
                                else if (dataItem.Key == "IVF")
                                {
                                    DateTime ivf;
                                    if (DateTime.TryParse(dataItem.Value, out ivf))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.IVF = ivf;
                                    }
                                }
                                else if (dataItem.Key == "OospermForm")
                                {
                                    DateTime oospermForm;
                                    if (DateTime.TryParse(dataItem.Value, out oospermForm))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.OospermForm = oospermForm;
                                    }
                                }
                                else if (dataItem.Key == "BBT")
                                {
                                    DateTime bbt;
                                    if (DateTime.TryParse(dataItem.Value, out bbt))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.BBT = bbt;
                                    }
                                }
                                else if (dataItem.Key == "LMP")
                                {
                                    DateTime lmp;
                                    if (DateTime.TryParse(dataItem.Value, out lmp))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.LMP = lmp;
                                    }
                                }
                                else if (dataItem.Key == "GestationalAge")
                                {
                                    int gestationalAge;
                                    if (int.TryParse(dataItem.Value, out gestationalAge))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.GestationalAge = gestationalAge;
                                    }
                                }
                                else if (dataItem.Key == "EstimateDueDate")
                                {
                                    DateTime estimateDueDate;
                                    if (DateTime.TryParse(dataItem.Value, out estimateDueDate))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.EstimateDueDate = estimateDueDate;
                                    }
                                }
                                else if (dataItem.Key == "FetusNumber")
                                {
                                    int number;
                                    if (int.TryParse(dataItem.Value, out number))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.FetusNumber = number;
                                    }
                                }
                                else if (dataItem.Key == "Gravida")
                                {
                                    int gravida;
                                    if (int.TryParse(dataItem.Value, out gravida))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.Gravida = gravida;
                                    }
                                }
                                else if (dataItem.Key == "Para")
                                {
                                    int para;
                                    if (int.TryParse(dataItem.Value, out para))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.Para = para;
                                    }
                                }
                                else if (dataItem.Key == "AB")
                                {
                                    int ab;
                                    if (int.TryParse(dataItem.Value, out ab))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientObInfo.AB = ab;
                                    }
                                }
                                else if (dataItem.Key == "Ectopic")
                                {
                                    // Ectopic is free text and is copied as is, including an empty
                                    // string.
                                    vCloudExamInfo.PatientScanInfo.PatientObInfo.Ectopic = dataItem.Value;
                                }
                            }
                        }
                    }
                    else if (patientInfoExt.PatientScanType == "Gynaecology")
                    {
                        if (patientInfoExt.Content != null)
                        {
                            // Same replace-per-section behavior as the obstetric block; only the
                            // five gynaecology keys are read.
                            vCloudExamInfo.PatientScanInfo.PatientGynInfo = new PatientGYNScanInfo();
                            foreach (var dataItem in patientInfoExt.Content)
                            {
                                if (dataItem.Key == "AB")
                                {
                                    int ab;
                                    if (int.TryParse(dataItem.Value, out ab))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientGynInfo.AB = ab;
                                    }
                                }
                                else if (dataItem.Key == "Ectopic")
                                {
                                    vCloudExamInfo.PatientScanInfo.PatientGynInfo.Ectopic = dataItem.Value;
                                }
                                else if (dataItem.Key == "Gravida")
                                {
                                    int gravida;
                                    if (int.TryParse(dataItem.Value, out gravida))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientGynInfo.Gravida = gravida;
                                    }
                                }
                                else if (dataItem.Key == "LMP")
                                {
                                    DateTime lmp;
                                    if (DateTime.TryParse(dataItem.Value, out lmp))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientGynInfo.LMP = lmp;
                                    }
                                }
                                else if (dataItem.Key == "Para")
                                {
                                    int para;
                                    if (int.TryParse(dataItem.Value, out para))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientGynInfo.Para = para;
                                    }
                                }
                            }
                        }
                    }
                    else if (patientInfoExt.PatientScanType == "Urology")
                    {
                        if (patientInfoExt.Content != null)
                        {
                            // Urology values were written through double and are read back as
                            // float with the current culture.
                            vCloudExamInfo.PatientScanInfo.PatientUrInfo = new PatientURScanInfo();
                            foreach (var dataItem in patientInfoExt.Content)
                            {
                                if (dataItem.Key == "PPSACoefficient")
                                {
                                    float ppsaCoefficient;
                                    if (float.TryParse(dataItem.Value, out ppsaCoefficient))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientUrInfo.PPSACoefficient = ppsaCoefficient;
                                    }
                                }
                                else if (dataItem.Key == "PSA")
                                {
                                    float psa;
                                    if (float.TryParse(dataItem.Value, out psa))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientUrInfo.PSA = psa;
                                    }
                                }
                            }
                        }
                    }
                    else if (patientInfoExt.PatientScanType == "Heart")
                    {
                        if (patientInfoExt.Content != null)
                        {
                            // Heart values are whole numbers; a decimal string fails int.TryParse
                            // and the field stays unset.
                            vCloudExamInfo.PatientScanInfo.PatientHeartInfo = new PatientHeartInfo();
                            foreach (var dataItem in patientInfoExt.Content)
                            {
                                if (dataItem.Key == "HighPR")
                                {
                                    int highPR;
                                    if (int.TryParse(dataItem.Value, out highPR))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientHeartInfo.HighPR = highPR;
                                    }
                                }
                                else if (dataItem.Key == "LowPR")
                                {
                                    int lowPR;
                                    if (int.TryParse(dataItem.Value, out lowPR))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientHeartInfo.LowPR = lowPR;
                                    }
                                }
                                else if (dataItem.Key == "HR")
                                {
                                    int hr;
                                    if (int.TryParse(dataItem.Value, out hr))
                                    {
                                        vCloudExamInfo.PatientScanInfo.PatientHeartInfo.HR = hr;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return vCloudExamInfo;
        }

        /// <summary>
        /// Reads the age values for ageUnitsEnum from a key/value list and stores them with the
        /// unit on vCloudExamInfo.PatientScanInfo. Every value the unit needs must parse as an int;
        /// otherwise nothing, not even the unit, is written. A null unit does nothing. Any
        /// exception, such as one from a null ageInfoList, is logged and swallowed, so callers keep
        /// a partly filled result rather than an error.
        /// </summary>
        private static void GetAgeInfo(List<DataItemDTO> ageInfoList, vCloudExamInfo vCloudExamInfo, AgeUnitsEnum? ageUnitsEnum)
        {
            try
            {
                if (ageUnitsEnum.HasValue)
                {
                    // The locals only receive TryParse output; their starting 0 is never stored on
                    // its own.
                    int years = 0;
                    int months = 0;
                    int weeks = 0;
                    int days = 0;

                    switch (ageUnitsEnum.Value)
                    {
                        case AgeUnitsEnum.Year:
                            {
                                // FirstOrDefault takes the first AgeYear entry, and the
                                // null-conditional hands null to int.TryParse when the key is
                                // missing, which returns false.
                                var yearDataItem = ageInfoList.FirstOrDefault(x => x.Key == "AgeYear");
                                if (int.TryParse(yearDataItem?.Value, out years))
                                {
                                    vCloudExamInfo.PatientScanInfo.AgeUnit = AgeUnitsEnum.Year;
                                    vCloudExamInfo.PatientScanInfo.AgeYears = years;
                                }
                            }
                            break;
                        // Both values must parse, and && short-circuits, so a bad AgeYear skips
                        // the AgeMonth parse. Example: AgeYear "3" and AgeMonth "2" set YearMonth,
                        // 3 years and 2 months; with AgeMonth missing, no age is set at all.
                        case AgeUnitsEnum.YearMonth:
                            {
                                var yearDataItem = ageInfoList.FirstOrDefault(x => x.Key == "AgeYear");
                                var monthDataItem = ageInfoList.FirstOrDefault(x => x.Key == "AgeMonth");
                                if (int.TryParse(yearDataItem?.Value, out years) && int.TryParse(monthDataItem?.Value, out months))
                                {
                                    vCloudExamInfo.PatientScanInfo.AgeUnit = AgeUnitsEnum.YearMonth;
                                    vCloudExamInfo.PatientScanInfo.AgeYears = years;
                                    vCloudExamInfo.PatientScanInfo.AgeMonths = months;
                                }
                            }
                            break;
                        // Month reads months and weeks, matching what RenderPatientInfo writes for
                        // Month.
                        case AgeUnitsEnum.Month:
                            {
                                var monthDataItem = ageInfoList.FirstOrDefault(x => x.Key == "AgeMonth");
                                var weekDataItem = ageInfoList.FirstOrDefault(x => x.Key == "AgeWeek");
                                if (int.TryParse(monthDataItem?.Value, out months) && int.TryParse(weekDataItem?.Value, out weeks))
                                {
                                    vCloudExamInfo.PatientScanInfo.AgeUnit = AgeUnitsEnum.Month;
                                    vCloudExamInfo.PatientScanInfo.AgeMonths = months;
                                    vCloudExamInfo.PatientScanInfo.AgeWeeks = weeks;
                                }
                            }
                            break;
                        // Week shares the MonthWeekDay reading of AgeWeek and AgeDay, and the unit
                        // stored is MonthWeekDay in both cases, so a Week input comes out as
                        // MonthWeekDay.
                        case AgeUnitsEnum.MonthWeekDay:
                        case AgeUnitsEnum.Week:
                            {
                                var weekDataItem = ageInfoList.FirstOrDefault(x => x.Key == "AgeWeek");
                                var dayDataItem = ageInfoList.FirstOrDefault(x => x.Key == "AgeDay");
                                if (int.TryParse(weekDataItem?.Value, out weeks) && int.TryParse(dayDataItem?.Value, out days))
                                {
                                    vCloudExamInfo.PatientScanInfo.AgeUnit = AgeUnitsEnum.MonthWeekDay;
                                    vCloudExamInfo.PatientScanInfo.AgeWeeks = weeks;
                                    vCloudExamInfo.PatientScanInfo.AgeDays = days;
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLineError(string.Format("Convert GetAgeInfo Error:{0}", ex));
            }
        }

        /// <summary>
        /// Copies an ApiInfo tree into ControlParameterDTO, recursing depth-first into Children.
        /// Null children are dropped, and a null Children collection becomes an empty list, so
        /// every returned node has non-null Children. Returns null only for a null root; recursion
        /// depth equals tree depth.
        /// </summary>
        internal static WingInterfaceLibrary.DTO.RemoteParameters.ControlParameterDTO ConvertApiInfoToControlParameterDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.ApiInfo apiInfo)
        {
            if (apiInfo == null)
            {
                return null;
            }

            // Scalar fields are read once and passed through with no parsing or change.
            var canExecute = apiInfo.CanExecute;
            var description = apiInfo.Description;
            var displayValue = apiInfo.DisplayValue;
            var parentDescription = apiInfo.ParentDescription;
            var valuesMapString = apiInfo.ValuesMapString;

            var children = new List<ControlParameterDTO>();
            if (apiInfo.Children != null)
            {
                foreach (var child in apiInfo.Children)
                {
                    var controlParameterDTO = ConvertApiInfoToControlParameterDTO(child);
                    if (controlParameterDTO != null)
                    {
                        children.Add(controlParameterDTO);
                    }
                }
            }

            return new ControlParameterDTO
            {
                CanExecute = canExecute,
                Description = description,
                DisplayValue = displayValue,
                ParentDescription = parentDescription,
                ValuesMapString = valuesMapString,
                Children = children
            };
        }

        /// <summary>
        /// Converts probe and application state for upload. ActiveProbe and ActiveApplication pass
        /// through, and each probe goes through ConvertProbeInfoToProbeInfoDTO with null results
        /// skipped; a null Probes collection yields an empty list. Returns null for null input.
        /// </summary>
        internal static WingInterfaceLibrary.DTO.RemoteParameters.ProbeApplicationInfoDTO ConvertProbeApplicationInfoToProbeApplicationInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.ProbeApplicationInfo probeApplicationInfo)
        {
            if (probeApplicationInfo == null)
            {
                return null;
            }

            var activeProbe = probeApplicationInfo.ActiveProbe;
            var activeApplication = probeApplicationInfo.ActiveApplication;

            var probes = new List<ProbeInfoDTO>();
            if (probeApplicationInfo.Probes != null)
            {
                foreach (var probe in probeApplicationInfo.Probes)
                {
                    var probeInfoDTO = ConvertProbeInfoToProbeInfoDTO(probe);
                    if (probeInfoDTO != null)
                    {
                        probes.Add(probeInfoDTO);
                    }
                }
            }

            return new ProbeApplicationInfoDTO
            {
                ActiveApplication = activeApplication,
                ActiveProbe = activeProbe,
                Probes = probes
            };
        }

        /// <summary>
        /// Copies a probe's Name and Applications and converts each ApplicationInfos entry,
        /// dropping null entries. ApplicationInfos is enumerated without a null test, so it must be
        /// non-null for a non-null probe.
        /// </summary>
        private static ProbeInfoDTO ConvertProbeInfoToProbeInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.ProbeInfo probe)
        {
            if (probe == null)
            {
                return null;
            }

            var name = probe.Name;
            var applications = probe.Applications;

            var applicationInfos = new List<ApplicationSettingInfoDTO>();
            foreach (var app in probe.ApplicationInfos)
            {
                var to = ConvertApplicationSettingInfoToApplicationSettingInfoDTO(app);
                if (to != null)
                {
                    applicationInfos.Add(to);
                }
            }

            return new ProbeInfoDTO
            {
                ApplicationInfos = applicationInfos,
                Applications = applications,
                Name = name
            };
        }

        /// <summary>
        /// Flat copy of name, id and the preferred, user-defined and hidden flags; a null
        /// application returns null.
        /// </summary>
        private static ApplicationSettingInfoDTO ConvertApplicationSettingInfoToApplicationSettingInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.ApplicationSettingInfo app)
        {
            if (app == null)
            {
                return null;
            }

            var name = app.Name;
            var id = app.Id;
            var isPreferred = app.IsPreferred;
            var isUserDefined = app.IsUserDefined;
            var isHidden = app.IsHidden;

            return new ApplicationSettingInfoDTO
            {
                Name = name,
                Id = id,
                IsUserDefined = isUserDefined,
                IsHidden = isHidden,
                IsPreferred = isPreferred,
            };
        }

        /// <summary>
        /// Builds an upload request holding one DevicePrinterParameterDTO per printer, in source
        /// order. A null printerSettingInfo or null Printers gives a request with an empty list
        /// rather than a null list.
        /// </summary>
        internal static WingInterfaceLibrary.Request.Device.UploadDevicePrinterRequest ConvertPrinterSettingInfoToUploadDevicePrinterRequest(Alsaren.vCloud.Common.FIS.AfterSales.Model.PrinterSettingInfo printerSettingInfo)
        {
            var request = new WingInterfaceLibrary.Request.Device.UploadDevicePrinterRequest();

            var devicePrinterList = new List<DevicePrinterParameterDTO>();
            if (printerSettingInfo?.Printers != null)
            {
                foreach (var printer in printerSettingInfo.Printers)
                {
                    var parameterDTO = ConvertPrinterInfoToDevicePrinterParameterDTO(printer);
                    devicePrinterList.Add(parameterDTO);
                }
            }

            request.DevicePrinterList = devicePrinterList;

            return request;
        }

        /// <summary>
        /// A type test picks the IP address: a NetworkPrinterInfo carries its IPAddress, every
        /// other printer kind gets null. Both branches report InstallPrinterProgress 0 and copy
        /// name, manufacturer as Brand, page orientation and size, and their option lists. Returns
        /// null for a null printer.
        /// </summary>
        private static DevicePrinterParameterDTO ConvertPrinterInfoToDevicePrinterParameterDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.PrinterInfo printer)
        {
            if (printer == null)
            {
                return null;
            }

            if (printer is Alsaren.vCloud.Common.FIS.AfterSales.Model.NetworkPrinterInfo networkPrinterInfo)
            {
                return new DevicePrinterParameterDTO
                {
                    Name = printer.Name,
                    Brand = printer.Manufacturer,
                    InstallPrinterProgress = 0,
                    PageOrientation = printer.PageOrientation,
                    PageSize = printer.PageSize,
                    PageOrientationList = printer.PageOrientationList,
                    PageSizeList = printer.PageSizeList,
                    IPAddress = networkPrinterInfo.IPAddress,
                };
            }

            return new DevicePrinterParameterDTO
            {
                Name = printer.Name,
                Brand = printer.Manufacturer,
                InstallPrinterProgress = 0,
                PageOrientation = printer.PageOrientation,
                PageSize = printer.PageSize,
                PageOrientationList = printer.PageOrientationList,
                PageSizeList = printer.PageSizeList,
                IPAddress = null,
            };
        }

        /// <summary>
        /// Parses a JSON string of SystemSettingInfoDTO and converts it into the model tree. Custom
        /// converters for the setting DTO types are registered on the options; the type tests in
        /// ConvertGroupSettingInfoDTOToGroupSettingInfo only match items that arrive as derived DTO
        /// classes, and items of any other class are skipped. Null or empty input returns null, and
        /// so does any deserialization exception, after it is logged.
        /// </summary>
        internal static Alsaren.vCloud.Common.FIS.AfterSales.Model.SystemSettingInfo ConvertSystemSettingInfoDTOStringToSystemSettingInfo(string settings)
        {
            if (string.IsNullOrEmpty(settings))
            {
                return null;
            }

            WingInterfaceLibrary.DTO.Device.SystemSettingInfoDTO systemSettingInfoDTO;

            try
            {
                // A new options object is built per call; JsonSerializer consults the Converters
                // list in order and uses the first converter that accepts a type.
                var options = new JsonSerializerOptions
                {
                    Converters =
                {
                    new NameItemSettingInfoDTOConverter(),
                    new SystemSettingInfoDTOConverter(),
                    new NameItemSettingInfoDTOListConverter(),
                    new ListPageSettingInfoDTOListConverter(),
                    new GroupSettingInfoDTOListConverter(),
                }
                };

                systemSettingInfoDTO = JsonSerializer.Deserialize<WingInterfaceLibrary.DTO.Device.SystemSettingInfoDTO>(settings, options);

            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"DTOConverter ConvertSystemSettingInfoDTOStringToSystemSettingInfo Error:{ex}");
                return null;
            }

            // Each page goes through ConvertListPageSettingInfoDTOToListPageSettingInfo; a null
            // page is added as a null entry, so the list keeps the source count.
            var listPages = new List<ListPageSettingInfo>();
            if (systemSettingInfoDTO.ListPages != null)
            {
                foreach (var page in systemSettingInfoDTO.ListPages)
                {
                    var pageSettingInfo = ConvertListPageSettingInfoDTOToListPageSettingInfo(page);
                    listPages.Add(pageSettingInfo);
                }
            }


            // ApplyLicenseResult and both selection keys pass through unchanged.
            return new Alsaren.vCloud.Common.FIS.AfterSales.Model.SystemSettingInfo
            {
                ApplyLicenseResult = systemSettingInfoDTO.ApplyLicenseResult,
                ListPages = listPages,
                SelectedGroupKey = systemSettingInfoDTO.SelectedGroupKey,
                SelectedListPageKey = systemSettingInfoDTO.SelectedListPageKey,
            };
        }

        /// <summary>
        /// Converts one page and its groups; a null Groups becomes an empty list, and a null group
        /// is kept as a null entry. Returns null for a null page.
        /// </summary>
        private static ListPageSettingInfo ConvertListPageSettingInfoDTOToListPageSettingInfo(ListPageSettingInfoDTO pageSetting)
        {
            if (pageSetting == null)
                return null;

            var groups = new List<GroupSettingInfo>();
            if (pageSetting.Groups != null)
            {
                foreach (var @group in pageSetting.Groups)
                {
                    var to = ConvertGroupSettingInfoDTOToGroupSettingInfo(@group);
                    groups.Add(to);
                }
            }

            return new ListPageSettingInfo
            {
                Groups = groups,
                Key = pageSetting.Key,
                Name = pageSetting.Name,
            };
        }

        /// <summary>
        /// Converts a group by testing each item's runtime type and calling the matching converter;
        /// items of any other type are skipped. Groups and list pages may appear as items, so the
        /// conversion recurses to any depth. CommandResultPageSettingInfoDTO derives from
        /// ListPageSettingInfoDTO, as the Add in ConvertSystemSettingInfoToSystemSettingInfoDTO
        /// shows, so its test must stay ahead of the ListPageSettingInfoDTO test or result pages
        /// would lose their Result.
        /// </summary>
        private static GroupSettingInfo ConvertGroupSettingInfoDTOToGroupSettingInfo(GroupSettingInfoDTO group)
        {
            if (@group == null)
                return null;

            var items = new List<NameItemSettingInfo>();
            if (@group.Items != null)
            {
                foreach (var item in @group.Items)
                {
                    NameItemSettingInfo nameItem;

                    // The first matching test wins, so any subclass must be tested before its base
                    // class.
                    if (item is CommandSettingInfoDTO commandSettingInfoDTO)
                    {
                        nameItem = ConvertCommandSettingInfoDTOToCommandSettingInfo(commandSettingInfoDTO);
                    }
                    else if (item is CommandResultPageSettingInfoDTO commandResultPageSettingInfoDTO)
                    {
                        nameItem = ConvertCommandResultPageSettingInfoDTOToCommandResultPageSettingInfo(commandResultPageSettingInfoDTO);
                    }
                    else if (item is FeatureItemInfoDTO featureItemInfoDTO)
                    {
                        nameItem = ConvertFeatureItemInfoDTOToFeatureItemInfo(featureItemInfoDTO);
                    }
                    else if (item is ApplyLicenseInfoDTO applyLicenseInfo)
                    {
                        nameItem = ConvertApplyLicenseInfoDTOToApplyLicenseInfo(applyLicenseInfo);
                    }
                    else if (item is BoolParameterInfoDTO boolParameterInfoDTO)
                    {
                        nameItem = ConvertBoolParameterInfoDTOToBoolParameterInfo(boolParameterInfoDTO);
                    }
                    else if (item is StringParameterInfoDTO stringParameterInfoDTO)
                    {
                        nameItem = ConvertStringParameterInfoDTOToStringParameterInfo(stringParameterInfoDTO);
                    }
                    else if (item is ChoiceParameterInfoDTO choiceParameterInfoDTO)
                    {
                        nameItem = ConvertChoiceParameterInfoDTOToChoiceParameterInfo(choiceParameterInfoDTO);
                    }
                    else if (item is GroupSettingInfoDTO groupSettingInfoDTO)
                    {
                        nameItem = ConvertGroupSettingInfoDTOToGroupSettingInfo(groupSettingInfoDTO);
                    }
                    else if (item is ListPageSettingInfoDTO listPageSettingInfoDTO)
                    {
                        nameItem = ConvertListPageSettingInfoDTOToListPageSettingInfo(listPageSettingInfoDTO);
                    }

                    else
                    {
                        // Unknown item types are dropped rather than failing the whole tree.
                        continue;
                    }

                    items.Add(nameItem);
                }


            }

            // Items is always a list, possibly empty; Key and Name pass through.
            return new GroupSettingInfo
            {
                Items = items,
                Key = @group.Key,
                Name = @group.Name
            };
        }

        /// <summary>
        /// Converts a result page: Name, Key and Result pass through, and each group is converted
        /// recursively. Null Groups becomes an empty list and null groups stay as null entries.
        /// </summary>
        private static CommandResultPageSettingInfo ConvertCommandResultPageSettingInfoDTOToCommandResultPageSettingInfo(CommandResultPageSettingInfoDTO commandResultPageSettingInfoDTO)
        {
            if (commandResultPageSettingInfoDTO == null)
            {
                return null;
            }

            var groups = new List<GroupSettingInfo>();
            if (commandResultPageSettingInfoDTO.Groups != null)
            {
                foreach (var group in commandResultPageSettingInfoDTO.Groups)
                {
                    var groupsSettingInfo = ConvertGroupSettingInfoDTOToGroupSettingInfo(group);
                    groups.Add(groupsSettingInfo);
                }
            }

            return new CommandResultPageSettingInfo
            {
                Name = commandResultPageSettingInfoDTO.Name,
                Key = commandResultPageSettingInfoDTO.Key,
                Result = commandResultPageSettingInfoDTO.Result,
                Groups = groups
            };
        }

        /// <summary>
        /// Flat copy of a feature item's name, key, details and status; null in, null out.
        /// </summary>
        private static FeatureItemInfo ConvertFeatureItemInfoDTOToFeatureItemInfo(FeatureItemInfoDTO featureItemInfoDTO)
        {
            if (featureItemInfoDTO == null)
            {
                return null;
            }

            return new FeatureItemInfo
            {
                Name = featureItemInfoDTO.Name,
                Key = featureItemInfoDTO.Key,
                Details = featureItemInfoDTO.Details,
                Status = featureItemInfoDTO.Status,
            };
        }

        /// <summary>
        /// Flat copy of name, key and ApplyLicenseDescription; null in, null out.
        /// </summary>
        private static ApplyLicenseInfo ConvertApplyLicenseInfoDTOToApplyLicenseInfo(ApplyLicenseInfoDTO applyLicenseInfo)
        {
            if (applyLicenseInfo == null)
            {
                return null;
            }

            return new ApplyLicenseInfo
            {
                Name = applyLicenseInfo.Name,
                Key = applyLicenseInfo.Key,
                ApplyLicenseDescription = applyLicenseInfo.ApplyLicenseDescription
            };
        }

        /// <summary>
        /// Flat copy of name, key and the boolean value; null in, null out.
        /// </summary>
        private static BoolParameterInfo ConvertBoolParameterInfoDTOToBoolParameterInfo(BoolParameterInfoDTO boolParameterInfoDTO)
        {
            if (boolParameterInfoDTO == null)
            {
                return null;
            }

            return new BoolParameterInfo
            {
                Name = boolParameterInfoDTO.Name,
                Key = boolParameterInfoDTO.Key,
                Value = boolParameterInfoDTO.Value
            };
        }

        /// <summary>
        /// Flat copy of name, key and the string value; null in, null out.
        /// </summary>
        private static StringParameterInfo ConvertStringParameterInfoDTOToStringParameterInfo(StringParameterInfoDTO stringParameterInfoDTO)
        {
            if (stringParameterInfoDTO == null)
            {
                return null;
            }

            return new StringParameterInfo
            {
                Name = stringParameterInfoDTO.Name,
                Key = stringParameterInfoDTO.Key,
                Value = stringParameterInfoDTO.Value
            };
        }

        /// <summary>
        /// Items is copied into a new List by ToList, so adding to or removing from the result's
        /// list leaves the DTO's collection as it was. Items must be non-null, since ToList is
        /// called on it directly.
        /// </summary>
        private static ChoiceParameterInfo ConvertChoiceParameterInfoDTOToChoiceParameterInfo(ChoiceParameterInfoDTO choiceParameterInfoDTO)
        {
            if (choiceParameterInfoDTO == null)
            {
                return null;
            }

            return new ChoiceParameterInfo
            {
                Name = choiceParameterInfoDTO.Name,
                Key = choiceParameterInfoDTO.Key,
                Items = choiceParameterInfoDTO.Items.ToList(),
                Value = choiceParameterInfoDTO.Value
            };
        }

        /// <summary>
        /// Flat copy of name, key and CommandDescription; null in, null out.
        /// </summary>
        private static CommandSettingInfo ConvertCommandSettingInfoDTOToCommandSettingInfo(CommandSettingInfoDTO commandSettingInfoDTO)
        {
            if (commandSettingInfoDTO == null)
            {
                return null;
            }

            return new CommandSettingInfo
            {
                Name = commandSettingInfoDTO.Name,
                Key = commandSettingInfoDTO.Key,
                CommandDescription = commandSettingInfoDTO.CommandDescription
            };
        }

        /// <summary>
        /// Reverse of the DTO-to-model path. Each top-level page is tested for
        /// CommandResultPageSettingInfo first so that its Result and groups survive; other pages
        /// take the plain list-page conversion. Null settings returns null; null ListPages gives an
        /// empty list.
        /// </summary>
        internal static WingInterfaceLibrary.DTO.Device.SystemSettingInfoDTO ConvertSystemSettingInfoToSystemSettingInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.SystemSettingInfo settings)
        {
            if (settings == null)
            {
                return null;
            }

            var listPages = new List<WingInterfaceLibrary.DTO.Device.ListPageSettingInfoDTO>();
            if (settings.ListPages != null)
            {
                foreach (var page in settings.ListPages)
                {
                    // The result-page test must precede the plain conversion, because
                    // ConvertListPageSettingInfoToListPageSettingInfoDTO would accept a result
                    // page but copy only its groups, key and name.
                    if (page is Alsaren.vCloud.Common.FIS.AfterSales.Model.CommandResultPageSettingInfo commandResultPageSettingInfo)
                    {
                        var commandResultPageSettingInfoDTO = ConvertCommandResultPageSettingInfoToCommandResultPageSettingInfoDTO(commandResultPageSettingInfo);
                        listPages.Add(commandResultPageSettingInfoDTO);
                    }
                    else
                    {
                        var pageSettingInfo = ConvertListPageSettingInfoToListPageSettingInfoDTO(page);
                        listPages.Add(pageSettingInfo);
                    }
                }
            }


            return new WingInterfaceLibrary.DTO.Device.SystemSettingInfoDTO
            {
                ApplyLicenseResult = settings.ApplyLicenseResult,
                ListPages = listPages,
                SelectedGroupKey = settings.SelectedGroupKey,
                SelectedListPageKey = settings.SelectedListPageKey,
            };
        }

        /// <summary>
        /// Mirror of ConvertListPageSettingInfoDTOToListPageSettingInfo: null Groups becomes empty,
        /// null groups stay as null entries, null page returns null.
        /// </summary>
        private static WingInterfaceLibrary.DTO.Device.ListPageSettingInfoDTO ConvertListPageSettingInfoToListPageSettingInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.ListPageSettingInfo pageSetting)
        {
            if (pageSetting == null)
                return null;

            var groups = new List<WingInterfaceLibrary.DTO.Device.GroupSettingInfoDTO>();
            if (pageSetting.Groups != null)
            {
                foreach (var @group in pageSetting.Groups)
                {
                    var to = ConvertGroupSettingInfoToGroupSettingInfoDTO(@group);
                    groups.Add(to);
                }
            }

            return new WingInterfaceLibrary.DTO.Device.ListPageSettingInfoDTO
            {
                Groups = groups,
                Key = pageSetting.Key,
                Name = pageSetting.Name,
            };
        }

        /// <summary>
        /// Mirror of ConvertGroupSettingInfoDTOToGroupSettingInfo with the same type order and the
        /// same skip of unknown item types; nested groups and pages recurse.
        /// </summary>
        private static WingInterfaceLibrary.DTO.Device.GroupSettingInfoDTO ConvertGroupSettingInfoToGroupSettingInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.GroupSettingInfo group)
        {
            if (@group == null)
                return null;

            var items = new List<WingInterfaceLibrary.DTO.Device.NameItemSettingInfoDTO>();
            if (@group.Items != null)
            {
                foreach (var item in @group.Items)
                {
                    WingInterfaceLibrary.DTO.Device.NameItemSettingInfoDTO nameItem;

                    // As in the DTO direction, CommandResultPageSettingInfo is tested before
                    // ListPageSettingInfo so result pages keep their Result.
                    if (item is Alsaren.vCloud.Common.FIS.AfterSales.Model.CommandSettingInfo commandSettingInfo)
                    {
                        nameItem = ConvertCommandSettingInfoToCommandSettingInfoDTO(commandSettingInfo);
                    }
                    else if (item is Alsaren.vCloud.Common.FIS.AfterSales.Model.CommandResultPageSettingInfo commandResultPageSettingInfo)
                    {
                        nameItem = ConvertCommandResultPageSettingInfoToCommandResultPageSettingInfoDTO(commandResultPageSettingInfo);
                    }
                    else if (item is Alsaren.vCloud.Common.FIS.AfterSales.Model.FeatureItemInfo featureItemInfo)
                    {
                        nameItem = ConvertFeatureItemInfoToFeatureItemInfoDTO(featureItemInfo);
                    }
                    else if (item is Alsaren.vCloud.Common.FIS.AfterSales.Model.ApplyLicenseInfo applyLicenseInfo)
                    {
                        nameItem = ConvertApplyLicenseInfoToApplyLicenseInfoDTO(applyLicenseInfo);
                    }
                    else if (item is Alsaren.vCloud.Common.FIS.AfterSales.Model.BoolParameterInfo boolParameterInfo)
                    {
                        nameItem = ConvertBoolParameterInfoToBoolParameterInfoDTO(boolParameterInfo);
                    }
                    else if (item is Alsaren.vCloud.Common.FIS.AfterSales.Model.StringParameterInfo stringParameterInfo)
                    {
                        nameItem = ConvertStringParameterInfoToStringParameterInfoDTO(stringParameterInfo);
                    }
                    else if (item is Alsaren.vCloud.Common.FIS.AfterSales.Model.ChoiceParameterInfo choiceParameterInfo)
                    {
                        nameItem = ConvertChoiceParameterInfoToChoiceParameterInfoDTO(choiceParameterInfo);
                    }
                    else if (item is Alsaren.vCloud.Common.FIS.AfterSales.Model.GroupSettingInfo groupSettingInfo)
                    {
                        nameItem = ConvertGroupSettingInfoToGroupSettingInfoDTO(groupSettingInfo);
                    }
                    else if (item is Alsaren.vCloud.Common.FIS.AfterSales.Model.ListPageSettingInfo listPageSettingInfo)
                    {
                        nameItem = ConvertListPageSettingInfoToListPageSettingInfoDTO(listPageSettingInfo);
                    }

                    else
                    {
                        continue;
                    }

                    items.Add(nameItem);
                }


            }

            return new WingInterfaceLibrary.DTO.Device.GroupSettingInfoDTO
            {
                Items = items,
                Key = @group.Key,
                Name = @group.Name
            };
        }

        /// <summary>
        /// Mirror of the DTO-to-model result-page conversion; Result passes through and each group
        /// recurses.
        /// </summary>
        private static WingInterfaceLibrary.DTO.Device.CommandResultPageSettingInfoDTO ConvertCommandResultPageSettingInfoToCommandResultPageSettingInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.CommandResultPageSettingInfo commandResultPageSettingInfo)
        {
            if (commandResultPageSettingInfo == null)
            {
                return null;
            }

            var groups = new List<WingInterfaceLibrary.DTO.Device.GroupSettingInfoDTO>();
            if (commandResultPageSettingInfo.Groups != null)
            {
                foreach (var group in commandResultPageSettingInfo.Groups)
                {
                    var groupsSettingInfo = ConvertGroupSettingInfoToGroupSettingInfoDTO(group);
                    groups.Add(groupsSettingInfo);
                }
            }

            return new WingInterfaceLibrary.DTO.Device.CommandResultPageSettingInfoDTO
            {
                Name = commandResultPageSettingInfo.Name,
                Key = commandResultPageSettingInfo.Key,
                Result = commandResultPageSettingInfo.Result,
                Groups = groups
            };
        }

        /// <summary>
        /// Flat copy of a feature item's name, key, details and status.
        /// </summary>
        private static WingInterfaceLibrary.DTO.Device.FeatureItemInfoDTO ConvertFeatureItemInfoToFeatureItemInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.FeatureItemInfo featureItemInfo)
        {
            if (featureItemInfo == null)
            {
                return null;
            }

            return new WingInterfaceLibrary.DTO.Device.FeatureItemInfoDTO
            {
                Name = featureItemInfo.Name,
                Key = featureItemInfo.Key,
                Details = featureItemInfo.Details,
                Status = featureItemInfo.Status
            };
        }

        /// <summary>
        /// Flat copy of name, key and ApplyLicenseDescription.
        /// </summary>
        private static WingInterfaceLibrary.DTO.Device.ApplyLicenseInfoDTO ConvertApplyLicenseInfoToApplyLicenseInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.ApplyLicenseInfo applyLicenseInfo)
        {
            if (applyLicenseInfo == null)
            {
                return null;
            }

            return new WingInterfaceLibrary.DTO.Device.ApplyLicenseInfoDTO
            {
                Name = applyLicenseInfo.Name,
                Key = applyLicenseInfo.Key,
                ApplyLicenseDescription = applyLicenseInfo.ApplyLicenseDescription
            };
        }

        /// <summary>
        /// Flat copy of name, key and the boolean value.
        /// </summary>
        private static WingInterfaceLibrary.DTO.Device.BoolParameterInfoDTO ConvertBoolParameterInfoToBoolParameterInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.BoolParameterInfo boolParameterInfo)
        {
            if (boolParameterInfo == null)
            {
                return null;
            }

            return new WingInterfaceLibrary.DTO.Device.BoolParameterInfoDTO
            {
                Name = boolParameterInfo.Name,
                Key = boolParameterInfo.Key,
                Value = boolParameterInfo.Value
            };
        }

        /// <summary>
        /// Flat copy of name, key and the string value.
        /// </summary>
        private static WingInterfaceLibrary.DTO.Device.StringParameterInfoDTO ConvertStringParameterInfoToStringParameterInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.StringParameterInfo stringParameterInfo)
        {
            if (stringParameterInfo == null)
            {
                return null;
            }

            return new WingInterfaceLibrary.DTO.Device.StringParameterInfoDTO
            {
                Name = stringParameterInfo.Name,
                Key = stringParameterInfo.Key,
                Value = stringParameterInfo.Value
            };
        }

        /// <summary>
        /// ToList gives the DTO its own list of the same items; Items must be non-null.
        /// </summary>
        private static WingInterfaceLibrary.DTO.Device.ChoiceParameterInfoDTO ConvertChoiceParameterInfoToChoiceParameterInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.ChoiceParameterInfo choiceParameterInfo)
        {
            if (choiceParameterInfo == null)
            {
                return null;
            }

            return new WingInterfaceLibrary.DTO.Device.ChoiceParameterInfoDTO
            {
                Name = choiceParameterInfo.Name,
                Key = choiceParameterInfo.Key,
                Items = choiceParameterInfo.Items.ToList(),
                Value = choiceParameterInfo.Value
            };
        }

        /// <summary>
        /// Flat copy of name, key and CommandDescription.
        /// </summary>
        private static WingInterfaceLibrary.DTO.Device.CommandSettingInfoDTO ConvertCommandSettingInfoToCommandSettingInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.CommandSettingInfo commandSettingInfo)
        {
            if (commandSettingInfo == null)
            {
                return null;
            }

            return new WingInterfaceLibrary.DTO.Device.CommandSettingInfoDTO
            {
                Name = commandSettingInfo.Name,
                Key = commandSettingInfo.Key,
                CommandDescription = commandSettingInfo.CommandDescription
            };
        }

        /// <summary>
        /// Converts probe and application settings from the server DTO. Unlike the upload path in
        /// ConvertProbeApplicationInfoToProbeApplicationInfoDTO, a null Probes stays null rather
        /// than becoming an empty list, and null probe entries are kept as null. The two maximum
        /// counts and the active probe and application pass through.
        /// </summary>
        internal static Alsaren.vCloud.Common.FIS.AfterSales.Model.ProbeApplicationSettingInfo ConvertProbeApplicationSettingInfoDTOToProbeApplicationSettingInfo(WingInterfaceLibrary.DTO.RemoteParameters.ProbeApplicationSettingInfoDTO probeApplicationSettingInfoDTO)
        {
            if (probeApplicationSettingInfoDTO == null)
            {
                return null;
            }

            List<ProbeSettingInfo> probes = null;
            if (probeApplicationSettingInfoDTO.Probes != null)
            {
                probes = new List<ProbeSettingInfo>();
                foreach (var probeDTO in probeApplicationSettingInfoDTO.Probes)
                {
                    var probe = ConvertProbeSettingInfoDTOToProbeSettingInfo(probeDTO);
                    probes.Add(probe);
                }
            }

            return new Alsaren.vCloud.Common.FIS.AfterSales.Model.ProbeApplicationSettingInfo
            {
                Probes = probes,
                MaxNumberForApplicationOfUserDefine = probeApplicationSettingInfoDTO.MaxNumberForApplicationOfUserDefine,
                MaxNumberForApplication = probeApplicationSettingInfoDTO.MaxNumberForApplication,
                ActiveProbe = probeApplicationSettingInfoDTO.ActiveProbe,
                ActiveApplication = probeApplicationSettingInfoDTO.ActiveApplication
            };
        }

        /// <summary>
        /// Same null handling per probe: null Applications stays null, null application entries
        /// stay as null entries, and a null probe returns null.
        /// </summary>
        private static ProbeSettingInfo ConvertProbeSettingInfoDTOToProbeSettingInfo(ProbeSettingInfoDTO probeDTO)
        {
            if (probeDTO == null)
            {
                return null;
            }

            List<Alsaren.vCloud.Common.FIS.AfterSales.Model.ApplicationSettingInfo> applications = null;
            if (probeDTO.Applications != null)
            {
                applications = new List<Alsaren.vCloud.Common.FIS.AfterSales.Model.ApplicationSettingInfo>();
                foreach (var applicationDTO in probeDTO.Applications)
                {
                    Alsaren.vCloud.Common.FIS.AfterSales.Model.ApplicationSettingInfo application = ConvertApplicationSettingInfoDTOToApplicationSettingInfo(applicationDTO);
                    applications.Add(application);
                }
            }

            return new Alsaren.vCloud.Common.FIS.AfterSales.Model.ProbeSettingInfo
            {
                Applications = applications,
                Name = probeDTO.Name
            };
        }

        /// <summary>
        /// Flat copy of id, name and the user-defined, hidden and preferred flags.
        /// </summary>
        private static Alsaren.vCloud.Common.FIS.AfterSales.Model.ApplicationSettingInfo ConvertApplicationSettingInfoDTOToApplicationSettingInfo(WingInterfaceLibrary.DTO.RemoteParameters.ApplicationSettingInfoDTO applicationDTO)
        {
            if (applicationDTO == null)
            {
                return null;
            }

            return new Alsaren.vCloud.Common.FIS.AfterSales.Model.ApplicationSettingInfo
            {
                Id = applicationDTO.Id,
                Name = applicationDTO.Name,
                IsUserDefined = applicationDTO.IsUserDefined,
                IsHidden = applicationDTO.IsHidden,
                IsPreferred = applicationDTO.IsPreferred
            };
        }

        /// <summary>
        /// Exact reverse of ConvertProbeApplicationSettingInfoDTOToProbeApplicationSettingInfo with
        /// the same null handling, so a null Probes list comes back as null in both directions.
        /// </summary>
        internal static WingInterfaceLibrary.DTO.RemoteParameters.ProbeApplicationSettingInfoDTO ConvertProbeApplicationSettingInfoToProbeApplicationSettingInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.ProbeApplicationSettingInfo probeApplicationSettingInfo)
        {
            if (probeApplicationSettingInfo == null)
            {
                return null;
            }

            List<WingInterfaceLibrary.DTO.RemoteParameters.ProbeSettingInfoDTO> probes = null;
            if (probeApplicationSettingInfo.Probes != null)
            {
                probes = new List<WingInterfaceLibrary.DTO.RemoteParameters.ProbeSettingInfoDTO>();
                foreach (var probe in probeApplicationSettingInfo.Probes)
                {
                    var probeDTO = ConvertProbeSettingInfoToProbeSettingInfoDTO(probe);
                    probes.Add(probeDTO);
                }
            }

            return new WingInterfaceLibrary.DTO.RemoteParameters.ProbeApplicationSettingInfoDTO
            {
                Probes = probes,
                MaxNumberForApplicationOfUserDefine = probeApplicationSettingInfo.MaxNumberForApplicationOfUserDefine,
                MaxNumberForApplication = probeApplicationSettingInfo.MaxNumberForApplication,
                ActiveProbe = probeApplicationSettingInfo.ActiveProbe,
                ActiveApplication = probeApplicationSettingInfo.ActiveApplication
            };
        }

        /// <summary>
        /// Reverse of ConvertProbeSettingInfoDTOToProbeSettingInfo; each application goes through
        /// ConvertApplicationSettingInfoToApplicationSettingInfoDTO.
        /// </summary>
        private static WingInterfaceLibrary.DTO.RemoteParameters.ProbeSettingInfoDTO ConvertProbeSettingInfoToProbeSettingInfoDTO(Alsaren.vCloud.Common.FIS.AfterSales.Model.ProbeSettingInfo probe)
        {
            if (probe == null)
            {
                return null;
            }

            List<WingInterfaceLibrary.DTO.RemoteParameters.ApplicationSettingInfoDTO> applications = null;
            if (probe.Applications != null)
            {
                applications = new List<WingInterfaceLibrary.DTO.RemoteParameters.ApplicationSettingInfoDTO>();
                foreach (var application in probe.Applications)
                {
                    WingInterfaceLibrary.DTO.RemoteParameters.ApplicationSettingInfoDTO applicationDTO = ConvertApplicationSettingInfoToApplicationSettingInfoDTO(application);
                    applications.Add(applicationDTO);
                }
            }

            return new WingInterfaceLibrary.DTO.RemoteParameters.ProbeSettingInfoDTO
            {
                Applications = applications,
                Name = probe.Name
            };
        }

        /// <summary>
        /// Converts a meeting member notification into the consultation model: each member is
        /// copied with its role mapped from MeetingRoleType, and each live terminal is copied with
        /// its pull channels. Null Members or LiveTerminals give empty lists; null input returns
        /// null. The room id goes to the ConsultationMemberNotificaiton constructor.
        /// </summary>
        internal static Alsaren.vCloud.Common.FIS.Consultation.ConsultationMemberNotificaiton ConvertMeetingMemberNotificationToConsultationMemberNotificaiton(MeetingMemberNotification meetingMemberNotification)
        {
            if (meetingMemberNotification == null)
            {
                return null;
            }

            var consultationMemberInfos = new List<ConsultationMemberInfo>();
            var terminalInfos = new List<TerminalInfo>();

            if (meetingMemberNotification.Members != null)
            {
                foreach (var meetingMemberInfo in meetingMemberNotification.Members)
                {
                    // Initiator is the starting value, so a MeetingRoleType with no case here
                    // becomes Initiator.
                    var roleType = ConsultationRoleType.Initiator;
                    switch (meetingMemberInfo.RoleType)
                    {
                        case MeetingRoleType.Initiator:
                            roleType = ConsultationRoleType.Initiator;
                            break;
                        case MeetingRoleType.Recipient:
                            roleType = ConsultationRoleType.Recipient;
                            break;
                        case MeetingRoleType.Expert:
                            roleType = ConsultationRoleType.Expert;
                            break;
                        case MeetingRoleType.Administrator:
                            roleType = ConsultationRoleType.Administrator;
                            break;
                    }

                    // All URL, state and identity fields are copied one to one; only RoleType is
                    // translated.
                    var consultationMemberInfo = new ConsultationMemberInfo
                    {
                        OperationType = meetingMemberInfo.OperationType,
                        RoleType = roleType,
                        RoomId = meetingMemberInfo.RoomId,
                        LoginSource = meetingMemberInfo.LoginSource,
                        State = meetingMemberInfo.State,
                        Id = meetingMemberInfo.Id,
                        Name = meetingMemberInfo.Name,
                        DisplayName = meetingMemberInfo.DisplayName,
                        Avatar = meetingMemberInfo.Avatar,
                        UserSign = meetingMemberInfo.UserSign,
                        PullFlvUrl = meetingMemberInfo.PullFlvUrl,
                        PullHlsUrl = meetingMemberInfo.PullHlsUrl,
                        PullRtmpUrl = meetingMemberInfo.PullRtmpUrl,
                        PushUrl = meetingMemberInfo.PushUrl,
                        PushLiveState = meetingMemberInfo.PushLiveState
                    };
                    consultationMemberInfos.Add(consultationMemberInfo);
                }
            }

            if (meetingMemberNotification.LiveTerminals != null)
            {
                foreach (var liveTerminalInfo in meetingMemberNotification.LiveTerminals)
                {
                    // Each channel is copied with its size, user id, enable flag and three pull
                    // URLs; null Channels gives an empty list.
                    var pullUrls = new List<PullChannnelUrl>();
                    if (liveTerminalInfo.Channels != null)
                    {
                        foreach (var pullChannelUrlMessage in liveTerminalInfo.Channels)
                        {
                            var channelUrl = new PullChannnelUrl
                            {
                                RtmpUrl = pullChannelUrlMessage.RtmpUrl,
                                FlvUrl = pullChannelUrlMessage.FlvUrl,
                                HlsUrl = pullChannelUrlMessage.HlsUrl,
                                Width = pullChannelUrlMessage.Width,
                                Height = pullChannelUrlMessage.Height,
                                UserId = pullChannelUrlMessage.UserId,
                                Name = pullChannelUrlMessage.Name,
                                Enable = pullChannelUrlMessage.Enable
                            };
                            pullUrls.Add(channelUrl);
                        }
                    }

                    // The terminal's RoomId lands in TerminalRoomId and LiveProtocol in
                    // TerminalLiveProtocol; the other fields keep their names.
                    var terminalInfo = new TerminalInfo
                    {
                        OperationType = liveTerminalInfo.OperationType,
                        Id = liveTerminalInfo.Id,
                        TerminalRoomId = liveTerminalInfo.RoomId,
                        IntegerRoomId = liveTerminalInfo.IntegerRoomId,
                        TerminalLiveProtocol = liveTerminalInfo.LiveProtocol,
                        State = liveTerminalInfo.State,
                        TerminalUrl = liveTerminalInfo.TerminalUrl,
                        CameraUrl = liveTerminalInfo.CameraUrl,
                        TerminalLiveEnabled = liveTerminalInfo.TerminalLiveEnabled,
                        CameraLiveEnabled = liveTerminalInfo.CameraLiveEnabled,
                        IsMergeChannel = liveTerminalInfo.IsMergeChannel,
                        TerminalWidth = liveTerminalInfo.TerminalWidth,
                        TerminalHeight = liveTerminalInfo.TerminalHeight,
                        CameraWidth = liveTerminalInfo.CameraWidth,
                        CameraHeight = liveTerminalInfo.CameraHeight,
                        TerminalIntegerRoomId = liveTerminalInfo.TerminalIntegerRoomId,
                        PullDataMode = liveTerminalInfo.PullDataMode,
                        IsMultiChannels = liveTerminalInfo.IsMultiChannels,
                        Channels = pullUrls
                    };
                    terminalInfos.Add(terminalInfo);
                }
            }

            return new Alsaren.vCloud.Common.FIS.Consultation.ConsultationMemberNotificaiton(meetingMemberNotification.RoomId, consultationMemberInfos, terminalInfos);
        }

        /// <summary>
        /// Extension form of the member mapping in
        /// ConvertMeetingMemberNotificationToConsultationMemberNotificaiton for a single
        /// MeetingMemberInfoMessage; role mapping and the Initiator default are the same, so the
        /// two should change together. Returns null for null input.
        /// </summary>
        internal static ConsultationMemberInfo ConvertMeetingMemberInfoMessageToMeetingMemberInfo(this MeetingMemberInfoMessage memberInfoMessage)
        {
            if (memberInfoMessage == null)
            {
                return null;
            }

            var roleType = ConsultationRoleType.Initiator;
            switch (memberInfoMessage.RoleType)
            {
                case MeetingRoleType.Initiator:
                    roleType = ConsultationRoleType.Initiator;
                    break;
                case MeetingRoleType.Recipient:
                    roleType = ConsultationRoleType.Recipient;
                    break;
                case MeetingRoleType.Expert:
                    roleType = ConsultationRoleType.Expert;
                    break;
                case MeetingRoleType.Administrator:
                    roleType = ConsultationRoleType.Administrator;
                    break;
            }

            return new ConsultationMemberInfo
            {
                OperationType = memberInfoMessage.OperationType,
                RoleType = roleType,
                RoomId = memberInfoMessage.RoomId,
                LoginSource = memberInfoMessage.LoginSource,
                State = memberInfoMessage.State,
                Id = memberInfoMessage.Id,
                Name = memberInfoMessage.Name,
                DisplayName = memberInfoMessage.DisplayName,
                Avatar = memberInfoMessage.Avatar,
                UserSign = memberInfoMessage.UserSign,
                PushUrl = memberInfoMessage.PushUrl,
                PullRtmpUrl = memberInfoMessage.PullRtmpUrl,
                PullFlvUrl = memberInfoMessage.PullFlvUrl,
                PullHlsUrl = memberInfoMessage.PullHlsUrl,
                PushLiveState = memberInfoMessage.PushLiveState
            };
        }

        /// <summary>
        /// Keeps only Id and PatientUniqueKey; no other record fields are carried into the cache
        /// entry.
        /// </summary>
        internal static ConsultationRecordCache ConvertConsultationRecordToConsultationRecordCache(ConsultationRecord consultationRecord)
        {
            if (consultationRecord == null)
            {
                return null;
            }

            return new ConsultationRecordCache
            {
                Id = consultationRecord.Id,
                PatientUniqueKey = consultationRecord.PatientUniqueKey,
            };
        }

        /// <summary>
        /// Copies id, source type, output size, frame rate and both bitrates from a
        /// live-consultation device description.
        /// </summary>
        internal static VideoDeviceOutputInfoDTO ConvertVideoDeviceOutputInfoToVideoDeviceOutputInfoDTO(WingInterfaceLibrary.LiveConsultation.VideoDeviceOutputInfo device)
        {
            if (device == null)
            {
                return null;
            }

            return new VideoDeviceOutputInfoDTO
            {
                VideoDeviceId = device.VideoDeviceId,
                VideoDeviceSourceType = device.VideoDeviceSourceType,
                MinVideoBitrate = device.MinVideoBitrate,
                OutputHeight = device.OutputHeight,
                OutputWidth = device.OutputWidth,
                VideoBitrate = device.VideoBitrate,
                VideoFps = device.VideoFps
            };
        }

        /// <summary>
        /// Same field copy as the previous method, starting from a device DTO instead.
        /// </summary>
        internal static VideoDeviceOutputInfoDTO ConvertVideoDeviceDTOToVideoDeviceOutputInfoDTO(WingInterfaceLibrary.DTO.Device.VideoDeviceDTO device)
        {
            if (device == null)
            {
                return null;
            }

            return new VideoDeviceOutputInfoDTO
            {
                VideoDeviceId = device.VideoDeviceId,
                VideoDeviceSourceType = device.VideoDeviceSourceType,
                MinVideoBitrate = device.MinVideoBitrate,
                OutputHeight = device.OutputHeight,
                OutputWidth = device.OutputWidth,
                VideoBitrate = device.VideoBitrate,
                VideoFps = device.VideoFps
            };
        }

        /// <summary>
        /// Builds the local ConsultationInfo after starting a live consultation. Logged-in users
        /// become ConsultationMemberInfo entries through
        /// ConvertLiveConsultationMemberToConsultationMemberInfo, and a live terminal member
        /// becomes the TerminalInfo through ConvertLiveConsultationMemberToTerminalInfo; members of
        /// any other type are ignored. The result is always marked in live, in PcPush256 talking
        /// mode, and as the current terminal.
        /// </summary>
        internal static ConsultationInfo ConvertInitiateLiveConsultationResultToConsultationInfo(WingInterfaceLibrary.LiveConsultation.InitiateLiveConsultationResult initiateLiveConsultationResult)
        {
            if (initiateLiveConsultationResult == null)
            {
                return null;
            }

            var liveProtocol = LiveProtocol.Rtmp;
            switch (initiateLiveConsultationResult.LiveProtocol)
            {
                case TransactionStatusEnum.TransactionInit:
                case TransactionStatusEnum.TransactionSuccess:
                case TransactionStatusEnum.TransactionFailed:
                    liveProtocol = LiveProtocol.Http;
                    break;
                case TransactionStatusEnum.TransactionFinished:
                    liveProtocol = LiveProtocol.Rtmp;
                    break;
            }

            var consultationMemberInfos = new List<ConsultationMemberInfo>();
            TerminalInfo terminalInfo = null;
            // Null MemberLiveDatas leaves no members and no terminal.
            if (initiateLiveConsultationResult.MemberLiveDatas != null)
            {
                foreach (var member in initiateLiveConsultationResult.MemberLiveDatas)
                {
                    if (member.MemberType == LiveMemberEnum.LoginedUser)
                    {
                        // The initiator code and sign are passed down so only the initiator's own
                        // entry receives UserSign.
                        var consultationMemberInfo = DTOConverter.ConvertLiveConsultationMemberToConsultationMemberInfo(member,
                            initiateLiveConsultationResult.InitiatorCode, initiateLiveConsultationResult.UserSign);
                        if (consultationMemberInfo != null)
                        {
                            consultationMemberInfos.Add(consultationMemberInfo);
                        }
                    }
                    else if (member.MemberType == LiveMemberEnum.LiveTerminal)
                    {
                        // With several terminal members, each one replaces the TerminalInfo built
                        // before it, so the last one wins.
                        terminalInfo = DTOConverter.ConvertLiveConsultationMemberToTerminalInfo(member, liveProtocol);
                    }
                }
            }

            // A blank TerminalInfo is substituted so callers never receive a null TerminalInfo.
            if (terminalInfo == null)
            {
                terminalInfo = new TerminalInfo();
            }

            // ChatRole.Recipient is passed here, as in the accept and join conversions.
            return new ConsultationInfo(ChatRole.Recipient)
            {
                ConsultationId = initiateLiveConsultationResult.ConsultationCode,
                IntegerRoomId = initiateLiveConsultationResult.RoomNo,
                LiveProtocol = liveProtocol,
                State = LiveStates.InLive,
                AppId = initiateLiveConsultationResult.AppId,
                LiveTalkingMode = LiveTalkingMode.PcPush256,
                ConsultationMemberInfos = consultationMemberInfos,
                TerminalInfo = terminalInfo,
                IsCurrentTerminal = true,
            };
        }

        /// <summary>
        /// Turns one logged-in member into a ConsultationMemberInfo. SortLevel picks the role: 0
        /// Initiator, 1 Recipient, 3 AssitantDoctor, 4 Assistant, and 2 or any other number Others.
        /// Login sources map one to one except the two that become ThirdParty; unlisted sources
        /// fall back to Agent. Only a member whose Id equals initiatorCode gets userSign; the rest
        /// get null.
        /// </summary>
        private static ConsultationMemberInfo ConvertLiveConsultationMemberToConsultationMemberInfo(WingInterfaceLibrary.LiveConsultation.LiveConsultationMember member, string initiatorCode, string userSign)
        {
            if (member == null)
            {
                return null;
            }

            var roleType = ConsultationRoleType.Others;
            switch (member.SortLevel)
            {
                case 0:
                    roleType = ConsultationRoleType.Initiator;
                    break;
                case 1:
                    roleType = ConsultationRoleType.Recipient;
                    break;
                case 2:
                    roleType = ConsultationRoleType.Others;
                    break;
                case 3:
                    roleType = ConsultationRoleType.AssitantDoctor;
                    break;
                case 4:
                    roleType = ConsultationRoleType.Assistant;
                    break;
            }

            var loginSource = Protocol.Infrastructures.LoginSource.Agent;
            switch (member.LoginSource)
            {
                case WingInterfaceLibrary.Enum.LoginSource.Agent:
                    loginSource = Protocol.Infrastructures.LoginSource.Agent;
                    break;
                case WingInterfaceLibrary.Enum.LoginSource.Interaction:
                    loginSource = Protocol.Infrastructures.LoginSource.Interaction;
                    break;
                case WingInterfaceLibrary.Enum.LoginSource.AlsarenLinkProject:
                case WingInterfaceLibrary.Enum.LoginSource.AndroidAudioPhone:
                    loginSource = Protocol.Infrastructures.LoginSource.ThirdParty;
                    break;
                case WingInterfaceLibrary.Enum.LoginSource.iOSPhone:
                    loginSource = Protocol.Infrastructures.LoginSource.Ios;
                    break;
            }

            // State and PushLiveState are fixed at InLive and Avatar is an empty array. The four
            // URLs come from LiveData and are all null when LiveData is null.
            return new ConsultationMemberInfo
            {
                OperationType = ClientMessageOperationType.Add,
                RoleType = roleType,
                LoginSource = loginSource,
                State = LiveStates.InLive,
                Id = member.Id,
                Name = member.Name,
                DisplayName = member.Name,
                Avatar = new byte[] { },
                PushUrl = member.LiveData?.RtmpPushUrl,
                PullRtmpUrl = member.LiveData?.RtmpPullUrl,
                PullFlvUrl = member.LiveData?.HttpPullUrl,
                PullHlsUrl = member.LiveData?.HlsPullUrl,
                PushLiveState = LiveStates.InLive,
                UserSign = member.Id == initiatorCode ? userSign : null
            };
        }

        /// <summary>
        /// Builds a TerminalInfo from a live terminal member. The first TerminalCamera device and
        /// the first ExternalCamera device supply ids, sizes and the enabled flags, with 0 for a
        /// missing device's size. State is InLive only when the member is online and has at least
        /// one of those devices, otherwise Offline. Example: online, one TerminalCamera at
        /// 1280x720, no external camera gives InLive, TerminalLiveEnabled true, CameraLiveEnabled
        /// false, CameraWidth and CameraHeight 0.
        /// </summary>
        internal static TerminalInfo ConvertLiveConsultationMemberToTerminalInfo(WingInterfaceLibrary.LiveConsultation.LiveConsultationMember member, LiveProtocol liveProtocol)
        {
            if (member == null)
            {
                return null;
            }

            VideoDeviceOutputInfo terminalVideoDeviceInfo = member.VideoDeviceInfos?.FirstOrDefault(x => x.VideoDeviceSourceType == VideoDeviceSourceTypeEnum.TerminalCamera);

            VideoDeviceOutputInfo cameraVideoDeviceInfo = member.VideoDeviceInfos?.FirstOrDefault(x => x.VideoDeviceSourceType == VideoDeviceSourceTypeEnum.ExternalCamera);

            var state = LiveStates.Offline;
            if (member.IsOnline)
            {
                if (terminalVideoDeviceInfo != null || cameraVideoDeviceInfo != null)
                {
                    state = LiveStates.InLive;
                }
            }

            // Both URLs start empty and stay empty when no device of their kind exists; a device
            // with null LiveData sets its URL to null.
            string terminalUrl = string.Empty;
            string cameraUrl = string.Empty;

            // Every device becomes a channel, including source types other than the two cameras,
            // and each is marked enabled.
            var pullUrls = new List<PullChannnelUrl>();
            if (member.VideoDeviceInfos != null)
            {
                foreach (var deviceInfo in member.VideoDeviceInfos)
                {
                    var channelUrl = new PullChannnelUrl
                    {
                        Width = deviceInfo.OutputWidth,
                        Height = deviceInfo.OutputHeight,
                        UserId = deviceInfo.VideoDeviceId,
                        Enable = true,
                        FlvUrl = deviceInfo.LiveData?.HttpPullUrl,
                        HlsUrl = deviceInfo.LiveData?.HlsPullUrl,
                        RtmpUrl = deviceInfo.LiveData?.RtmpPullUrl
                    };
                    pullUrls.Add(channelUrl);

                    // Every device that is not a TerminalCamera writes cameraUrl, and a later
                    // device overwrites an earlier one, so with several such devices the last
                    // one's RTMP pull URL is kept.
                    if (deviceInfo.VideoDeviceSourceType == VideoDeviceSourceTypeEnum.TerminalCamera)
                    {
                        terminalUrl = deviceInfo.LiveData?.RtmpPullUrl;
                    }
                    else
                    {
                        cameraUrl = deviceInfo.LiveData?.RtmpPullUrl;
                    }
                }
            }

            // MergedChannel drives three fields together: IsMergeChannel, IsMultiChannels as its
            // inverse, and PullDataMode, SingleChannel when merged and MultipleChannel otherwise.
            // TerminalIntegerRoomId is fixed at 0 and OperationType at Add.
            var terminalInfo = new TerminalInfo
            {
                Id = terminalVideoDeviceInfo?.VideoDeviceId,
                CameraId = cameraVideoDeviceInfo?.VideoDeviceId,
                TerminalLiveEnabled = terminalVideoDeviceInfo != null,
                CameraLiveEnabled = cameraVideoDeviceInfo != null,
                IsMergeChannel = member.MergedChannel,
                TerminalWidth = terminalVideoDeviceInfo != null ? terminalVideoDeviceInfo.OutputWidth : 0,
                TerminalHeight = terminalVideoDeviceInfo != null ? terminalVideoDeviceInfo.OutputHeight : 0,
                CameraWidth = cameraVideoDeviceInfo != null ? cameraVideoDeviceInfo.OutputWidth : 0,
                CameraHeight = cameraVideoDeviceInfo != null ? cameraVideoDeviceInfo.OutputHeight : 0,
                Name = member.Name,
                IsSupportRtc = member.SupportRtc,
                TerminalIntegerRoomId = 0,
                TerminalLiveProtocol = liveProtocol,//视频源的推流协议
                State = state,
                IsMultiChannels = !member.MergedChannel,
                Channels = pullUrls,
                OperationType = ClientMessageOperationType.Add,
                PullDataMode = member.MergedChannel ? LiveDataMode.SingleChannel : LiveDataMode.MultipleChannel,
                TerminalUrl = terminalUrl,
                CameraUrl = cameraUrl
            };

            return terminalInfo;
        }

        /// <summary>
        /// Same result as ConvertInitiateLiveConsultationResultToConsultationInfo for the accept
        /// result, but the member and terminal mapping is written inline instead of calling the two
        /// helpers. The inline code repeats their rules, so a change to either helper has to be
        /// repeated here and in ConvertJoinLiveConsultationResultToConsultationInfo. Returns null
        /// for null input.
        /// </summary>
        internal static ConsultationInfo ConvertAcceptLiveConsultationResultToConsultationInfo(WingInterfaceLibrary.LiveConsultation.AcceptLiveConsultationResult acceptLiveConsultationResult)
        {
            if (acceptLiveConsultationResult == null)
            {
                return null;
            }

            var liveProtocol = LiveProtocol.Rtmp;
            switch (acceptLiveConsultationResult.LiveProtocol)
            {
                case TransactionStatusEnum.TransactionInit:
                case TransactionStatusEnum.TransactionSuccess:
                case TransactionStatusEnum.TransactionFailed:
                    liveProtocol = LiveProtocol.Http;
                    break;
                case TransactionStatusEnum.TransactionFinished:
                    liveProtocol = LiveProtocol.Rtmp;
                    break;
            }

            var consultationMemberInfos = new List<ConsultationMemberInfo>();
            TerminalInfo terminalInfo = null;
            if (acceptLiveConsultationResult.MemberLiveDatas != null)
            {
                foreach (var member in acceptLiveConsultationResult.MemberLiveDatas)
                {
                    if (member.MemberType == LiveMemberEnum.LoginedUser)
                    {
                        // Same SortLevel-to-role table as
                        // ConvertLiveConsultationMemberToConsultationMemberInfo: 2 and unlisted
                        // levels both give Others.
                        var roleType = ConsultationRoleType.Others;
                        switch (member.SortLevel)
                        {
                            case 0:
                                roleType = ConsultationRoleType.Initiator;
                                break;
                            case 1:
                                roleType = ConsultationRoleType.Recipient;
                                break;
                            case 2:
                                roleType = ConsultationRoleType.Others;
                                break;
                            case 3:
                                roleType = ConsultationRoleType.AssitantDoctor;
                                break;
                            case 4:
                                roleType = ConsultationRoleType.Assistant;
                                break;
                        }

                        // Same login-source table; unlisted sources fall back to Agent.
                        var loginSource = Protocol.Infrastructures.LoginSource.Agent;
                        switch (member.LoginSource)
                        {
                            case WingInterfaceLibrary.Enum.LoginSource.Agent:
                                loginSource = Protocol.Infrastructures.LoginSource.Agent;
                                break;
                            case WingInterfaceLibrary.Enum.LoginSource.Interaction:
                                loginSource = Protocol.Infrastructures.LoginSource.Interaction;
                                break;
                            case WingInterfaceLibrary.Enum.LoginSource.AlsarenLinkProject:
                            case WingInterfaceLibrary.Enum.LoginSource.AndroidAudioPhone:
                                loginSource = Protocol.Infrastructures.LoginSource.ThirdParty;
                                break;
                            case WingInterfaceLibrary.Enum.LoginSource.iOSPhone:
                                loginSource = Protocol.Infrastructures.LoginSource.Ios;
                                break;
                        }

                        // UserSign is matched against UserCode here, the accepting user, rather
                        // than an initiator code.
                        var consultationMemberInfo = new ConsultationMemberInfo
                        {
                            OperationType = ClientMessageOperationType.Add,
                            RoleType = roleType,
                            LoginSource = loginSource,
                            State = LiveStates.InLive,
                            Id = member.Id,
                            Name = member.Name,
                            DisplayName = member.Name,
                            Avatar = new byte[] { },
                            PushUrl = member.LiveData?.RtmpPushUrl,
                            PullRtmpUrl = member.LiveData?.RtmpPullUrl,
                            PullFlvUrl = member.LiveData?.HttpPullUrl,
                            PullHlsUrl = member.LiveData?.HlsPullUrl,
                            PushLiveState = LiveStates.InLive,
                            UserSign = member.Id == acceptLiveConsultationResult.UserCode ? acceptLiveConsultationResult.UserSign : null
                        };
                        consultationMemberInfos.Add(consultationMemberInfo);
                    }
                    else if (member.MemberType == LiveMemberEnum.LiveTerminal)
                    {
                        // This terminal block repeats ConvertLiveConsultationMemberToTerminalInfo
                        // step for step; the last terminal member wins.
                        VideoDeviceOutputInfo terminalVideoDeviceInfo = member.VideoDeviceInfos?.FirstOrDefault(x => x.VideoDeviceSourceType == VideoDeviceSourceTypeEnum.TerminalCamera);

                        VideoDeviceOutputInfo cameraVideoDeviceInfo = member.VideoDeviceInfos?.FirstOrDefault(x => x.VideoDeviceSourceType == VideoDeviceSourceTypeEnum.ExternalCamera);

                        var state = LiveStates.Offline;
                        if (member.IsOnline)
                        {
                            if (terminalVideoDeviceInfo != null || cameraVideoDeviceInfo != null)
                            {
                                state = LiveStates.InLive;
                            }
                        }

                        string terminalUrl = string.Empty;
                        string cameraUrl = string.Empty;

                        var pullUrls = new List<PullChannnelUrl>();
                        if (member.VideoDeviceInfos != null)
                        {
                            foreach (var deviceInfo in member.VideoDeviceInfos)
                            {
                                var channelUrl = new PullChannnelUrl
                                {
                                    Width = deviceInfo.OutputWidth,
                                    Height = deviceInfo.OutputHeight,
                                    UserId = deviceInfo.VideoDeviceId,
                                    Enable = true,
                                    FlvUrl = deviceInfo.LiveData?.HttpPullUrl,
                                    HlsUrl = deviceInfo.LiveData?.HlsPullUrl,
                                    RtmpUrl = deviceInfo.LiveData?.RtmpPullUrl
                                };
                                pullUrls.Add(channelUrl);

                                if (deviceInfo.VideoDeviceSourceType == VideoDeviceSourceTypeEnum.TerminalCamera)
                                {
                                    terminalUrl = deviceInfo.LiveData?.RtmpPullUrl;
                                }
                                else
                                {
                                    cameraUrl = deviceInfo.LiveData?.RtmpPullUrl;
                                }
                            }
                        }

                        terminalInfo = new TerminalInfo
                        {
                            Id = terminalVideoDeviceInfo?.VideoDeviceId,
                            CameraId = cameraVideoDeviceInfo?.VideoDeviceId,
                            TerminalLiveEnabled = terminalVideoDeviceInfo != null,
                            CameraLiveEnabled = cameraVideoDeviceInfo != null,
                            IsMergeChannel = member.MergedChannel,
                            TerminalWidth = terminalVideoDeviceInfo != null ? terminalVideoDeviceInfo.OutputWidth : 0,
                            TerminalHeight = terminalVideoDeviceInfo != null ? terminalVideoDeviceInfo.OutputHeight : 0,
                            CameraWidth = cameraVideoDeviceInfo != null ? cameraVideoDeviceInfo.OutputWidth : 0,
                            CameraHeight = cameraVideoDeviceInfo != null ? cameraVideoDeviceInfo.OutputHeight : 0,
                            Name = member.Name,
                            IsSupportRtc = member.SupportRtc,
                            TerminalIntegerRoomId = 0,
                            TerminalLiveProtocol = liveProtocol,//视频源的推流协议
                            State = state,
                            IsMultiChannels = !member.MergedChannel,
                            Channels = pullUrls,
                            OperationType = ClientMessageOperationType.Add,
                            PullDataMode = member.MergedChannel ? LiveDataMode.SingleChannel : LiveDataMode.MultipleChannel,
                            TerminalUrl = terminalUrl,
                            CameraUrl = cameraUrl
                        };
                    }
                }
            }

            // A blank TerminalInfo is substituted when no terminal member was found, so the result
            // never carries a null terminal.
            if (terminalInfo == null)
            {
                terminalInfo = new TerminalInfo();
            }

            return new ConsultationInfo(ChatRole.Recipient)
            {
                ConsultationId = acceptLiveConsultationResult.ConsultationCode,
                IntegerRoomId = acceptLiveConsultationResult.RoomNo,
                LiveProtocol = liveProtocol,
                State = LiveStates.InLive,
                AppId = acceptLiveConsultationResult.AppId,
                LiveTalkingMode = LiveTalkingMode.PcPush256,
                ConsultationMemberInfos = consultationMemberInfos,
                TerminalInfo = terminalInfo,
                IsCurrentTerminal = true,
            };
        }

        /// <summary>
        /// Join counterpart of the accept conversion, with the same inline member and terminal
        /// rules and UserSign matched against UserCode. Returns null for null input.
        /// </summary>
        internal static ConsultationInfo ConvertJoinLiveConsultationResultToConsultationInfo(WingInterfaceLibrary.LiveConsultation.JoinLiveConsultationResult joinLiveConsultationResult)
        {
            if (joinLiveConsultationResult == null)
            {
                return null;
            }

            var liveProtocol = LiveProtocol.Rtmp;
            switch (joinLiveConsultationResult.LiveProtocol)
            {
                case TransactionStatusEnum.TransactionInit:
                case TransactionStatusEnum.TransactionSuccess:
                case TransactionStatusEnum.TransactionFailed:
                    liveProtocol = LiveProtocol.Http;
                    break;
                case TransactionStatusEnum.TransactionFinished:
                    liveProtocol = LiveProtocol.Rtmp;
                    break;
            }

            var consultationMemberInfos = new List<ConsultationMemberInfo>();
            TerminalInfo terminalInfo = null;
            if (joinLiveConsultationResult.MemberLiveDatas != null)
            {
                foreach (var member in joinLiveConsultationResult.MemberLiveDatas)
                {
                    if (member.MemberType == LiveMemberEnum.LoginedUser)
                    {
                        // Same SortLevel-to-role table as the other two live-consultation
                        // conversions.
                        var roleType = ConsultationRoleType.Others;
                        switch (member.SortLevel)
                        {
                            case 0:
                                roleType = ConsultationRoleType.Initiator;
                                break;
                            case 1:
                                roleType = ConsultationRoleType.Recipient;
                                break;
                            case 2:
                                roleType = ConsultationRoleType.Others;
                                break;
                            case 3:
                                roleType = ConsultationRoleType.AssitantDoctor;
                                break;
                            case 4:
                                roleType = ConsultationRoleType.Assistant;
                                break;
                        }

                        var loginSource = Protocol.Infrastructures.LoginSource.Agent;
                        switch (member.LoginSource)
                        {
                            case WingInterfaceLibrary.Enum.LoginSource.Agent:
                                loginSource = Protocol.Infrastructures.LoginSource.Agent;
                                break;
                            case WingInterfaceLibrary.Enum.LoginSource.Interaction:
                                loginSource = Protocol.Infrastructures.LoginSource.Interaction;
                                break;
                            case WingInterfaceLibrary.Enum.LoginSource.AlsarenLinkProject:
                            case WingInterfaceLibrary.Enum.LoginSource.AndroidAudioPhone:
                                loginSource = Protocol.Infrastructures.LoginSource.ThirdParty;
                                break;
                            case WingInterfaceLibrary.Enum.LoginSource.iOSPhone:
                                loginSource = Protocol.Infrastructures.LoginSource.Ios;
                                break;
                        }

                        // All but the matching user get a null UserSign; State and PushLiveState
                        // are fixed at InLive.
                        var consultationMemberInfo = new ConsultationMemberInfo
                        {
                            OperationType = ClientMessageOperationType.Add,
                            RoleType = roleType,
                            LoginSource = loginSource,
                            State = LiveStates.InLive,
                            Id = member.Id,
                            Name = member.Name,
                            DisplayName = member.Name,
                            Avatar = new byte[] { },
                            PushUrl = member.LiveData?.RtmpPushUrl,
                            PullRtmpUrl = member.LiveData?.RtmpPullUrl,
                            PullFlvUrl = member.LiveData?.HttpPullUrl,
                            PullHlsUrl = member.LiveData?.HlsPullUrl,
                            PushLiveState = LiveStates.InLive,
                            UserSign = member.Id == joinLiveConsultationResult.UserCode ? joinLiveConsultationResult.UserSign : null
                        };
                        consultationMemberInfos.Add(consultationMemberInfo);
                    }
                    else if (member.MemberType == LiveMemberEnum.LiveTerminal)
                    {
                        // Terminal mapping identical to
                        // ConvertLiveConsultationMemberToTerminalInfo; the last terminal member
                        // processed becomes the result's TerminalInfo.
                        VideoDeviceOutputInfo terminalVideoDeviceInfo = member.VideoDeviceInfos?.FirstOrDefault(x => x.VideoDeviceSourceType == VideoDeviceSourceTypeEnum.TerminalCamera);

                        VideoDeviceOutputInfo cameraVideoDeviceInfo = member.VideoDeviceInfos?.FirstOrDefault(x => x.VideoDeviceSourceType == VideoDeviceSourceTypeEnum.ExternalCamera);

                        var state = LiveStates.Offline;
                        if (member.IsOnline)
                        {
                            if (terminalVideoDeviceInfo != null || cameraVideoDeviceInfo != null)
                            {
                                state = LiveStates.InLive;
                            }
                        }

                        string terminalUrl = string.Empty;
                        string cameraUrl = string.Empty;

                        var pullUrls = new List<PullChannnelUrl>();
                        if (member.VideoDeviceInfos != null)
                        {
                            foreach (var deviceInfo in member.VideoDeviceInfos)
                            {
                                var channelUrl = new PullChannnelUrl
                                {
                                    Width = deviceInfo.OutputWidth,
                                    Height = deviceInfo.OutputHeight,
                                    UserId = deviceInfo.VideoDeviceId,
                                    Enable = true,
                                    FlvUrl = deviceInfo.LiveData?.HttpPullUrl,
                                    HlsUrl = deviceInfo.LiveData?.HlsPullUrl,
                                    RtmpUrl = deviceInfo.LiveData?.RtmpPullUrl
                                };
                                pullUrls.Add(channelUrl);

                                if (deviceInfo.VideoDeviceSourceType == VideoDeviceSourceTypeEnum.TerminalCamera)
                                {
                                    terminalUrl = deviceInfo.LiveData?.RtmpPullUrl;
                                }
                                else
                                {
                                    cameraUrl = deviceInfo.LiveData?.RtmpPullUrl;
                                }
                            }
                        }

                        terminalInfo = new TerminalInfo
                        {
                            Id = terminalVideoDeviceInfo?.VideoDeviceId,
                            CameraId = cameraVideoDeviceInfo?.VideoDeviceId,
                            TerminalLiveEnabled = terminalVideoDeviceInfo != null,
                            CameraLiveEnabled = cameraVideoDeviceInfo != null,
                            IsMergeChannel = member.MergedChannel,
                            TerminalWidth = terminalVideoDeviceInfo != null ? terminalVideoDeviceInfo.OutputWidth : 0,
                            TerminalHeight = terminalVideoDeviceInfo != null ? terminalVideoDeviceInfo.OutputHeight : 0,
                            CameraWidth = cameraVideoDeviceInfo != null ? cameraVideoDeviceInfo.OutputWidth : 0,
                            CameraHeight = cameraVideoDeviceInfo != null ? cameraVideoDeviceInfo.OutputHeight : 0,
                            Name = member.Name,
                            IsSupportRtc = member.SupportRtc,
                            TerminalIntegerRoomId = 0,
                            TerminalLiveProtocol = liveProtocol,//视频源的推流协议
                            State = state,
                            IsMultiChannels = !member.MergedChannel,
                            Channels = pullUrls,
                            OperationType = ClientMessageOperationType.Add,
                            PullDataMode = member.MergedChannel ? LiveDataMode.SingleChannel : LiveDataMode.MultipleChannel,
                            TerminalUrl = terminalUrl,
                            CameraUrl = cameraUrl
                        };
                    }
                }
            }

            // The empty-terminal fallback keeps TerminalInfo non-null for callers.
            if (terminalInfo == null)
            {
                terminalInfo = new TerminalInfo();
            }

            return new ConsultationInfo(ChatRole.Recipient)
            {
                ConsultationId = joinLiveConsultationResult.ConsultationCode,
                IntegerRoomId = joinLiveConsultationResult.RoomNo,
                LiveProtocol = liveProtocol,
                State = LiveStates.InLive,
                AppId = joinLiveConsultationResult.AppId,
                LiveTalkingMode = LiveTalkingMode.PcPush256,
                ConsultationMemberInfos = consultationMemberInfos,
                TerminalInfo = terminalInfo,
                IsCurrentTerminal = true,
            };
        }

        /// <summary>
        /// Rebuilds a vCloudExamInfo from a consultation's flat PatientDatas, reading the keys
        /// RenderPatientInfo writes: human keys when consultationInfo.PatientType is PatientType,
        /// AnimalInfo keys with Species and Breed otherwise. Each lookup takes the first item with
        /// its key and yields null when the key is missing. Returns null when the consultation or
        /// its PatientDatas is null; the status is always WaitScan.
        /// </summary>
        internal static vCloudExamInfo ConvertConsultationDetailDTOTovCloudExamInfo(ConsultationDetailDTO consultationInfo)
        {
            if (consultationInfo == null || consultationInfo.PatientDatas == null)
            {
                return null;
            }

            bool? isMale = null;
            string patientId = null;
            string showName = null;
            string phone = null;
            string identityCard = null;
            string insuranceCode = null;
            string birthDay = null;
            string species = null;
            string breed = null;

            // AgeUnits is read before the branch because both key sets share the same age keys.
            var ageUnit = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "AgeUnits")?.Value;
            if (consultationInfo.PatientType == OrganizationPatientTypeEnum.PatientType)
            {
                patientId = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "ID")?.Value;
                // The Name value is taken as it appears in PatientDatas and later placed in
                // LastName.
                showName = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "Name")?.Value;
                var gender = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "Sex")?.Value;
                phone = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "Phone")?.Value;
                identityCard = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "IdentityCard")?.Value;
                insuranceCode = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "InsuranceCode")?.Value;
                birthDay = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "Birthday")?.Value;

                // The sex string is turned into IsMale the same way as in
                // ConvertQueryExamInfoResultTovCloudExamInfo: Undefined gives null.
                var convertGenderType = ConvertPatientGenderEnumStringToGenderType(gender);
                if (convertGenderType == GenderType.Undefined)
                {
                    isMale = null;
                }
                else if (convertGenderType == GenderType.Male)
                {
                    isMale = true;
                }
                else
                {
                    isMale = false;
                }
            }
            else
            {
                // Any PatientType other than PatientType takes the animal keys.
                patientId = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "AnimalInfoID")?.Value;
                showName = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "AnimalInfoName")?.Value;
                var gender = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "AnimalInfoSex")?.Value;
                phone = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "AnimalInfoPhone")?.Value;
                identityCard = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "AnimalInfoIdentityCard")?.Value;
                species = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "Species")?.Value;
                breed = consultationInfo.PatientDatas.FirstOrDefault(x => x.Key == "Breed")?.Value;

                var convertGenderType = ConvertPatientGenderEnumStringToGenderType(gender);
                if (convertGenderType == GenderType.Undefined)
                {
                    isMale = null;
                }
                else if (convertGenderType == GenderType.Male)
                {
                    isMale = true;
                }
                else
                {
                    isMale = false;
                }
            }

            // Only PatientCode is filled in ExamPairInfo; the other three arguments are empty
            // strings.
            var vCloudExamInfo = new vCloudExamInfo(
                new PatientScanInfo()
                {
                    CreateTime = consultationInfo.CreateTime,//这里使用问诊创建时间
                    LastName = showName,
                    IsMale = isMale
                },
                new ExamPairInfo("", "", "", consultationInfo.PatientCode),
                RecordStatusEnum.WaitScan
                );

            // Id, phone and identity card are set for both patient types from whichever key set
            // was read.
            vCloudExamInfo.PatientScanInfo.PatientId = patientId;
            vCloudExamInfo.PatientScanInfo.Phone = phone;
            vCloudExamInfo.PatientScanInfo.IdentityCard = identityCard;
            var ageUnitEnum = EnumHelper.GetEnumByString<AgeUnitsEnum>(ageUnit);
            // GetAgeInfo writes nothing when the unit is missing or unparseable, or when a value
            // the unit needs fails to parse.
            GetAgeInfo(consultationInfo.PatientDatas, vCloudExamInfo, ageUnitEnum);
            if (consultationInfo.PatientType == OrganizationPatientTypeEnum.PatientType)
            {
                vCloudExamInfo.PatientScanInfo.InsuranceCode = insuranceCode;
                DateTime birthdayTmp;
                // A missing birthday, or one that fails DateTime.TryParse, leaves Birthday unset.
                if (DateTime.TryParse(birthDay, out birthdayTmp))
                {
                    vCloudExamInfo.PatientScanInfo.Birthday = birthdayTmp;
                }
            }
            else
            {
                // AnimalDetail is always created in the animal branch, even when Species and Breed
                // are both missing; Species keeps the raw string and SpeciesEnum its parsed form.
                vCloudExamInfo.PatientScanInfo.AnimalDetail = new AnimalDetail();
                vCloudExamInfo.PatientScanInfo.AnimalDetail.Species = species;
                var speciesEnum = EnumHelper.GetEnumByString<AnimalSpeciesEnum>(species);
                vCloudExamInfo.PatientScanInfo.AnimalDetail.SpeciesEnum = speciesEnum;
                vCloudExamInfo.PatientScanInfo.AnimalDetail.Breed = breed;
            }

            return vCloudExamInfo;
        }

        /// <summary>
        /// Wraps a single changed member into a notification with an empty RoomId and no live
        /// terminals. The member object from the DTO is placed in the list as it is.
        /// </summary>
        internal static ConsultationMemberNotificaiton ConvertConsultationMemberChangeDTOToConsultationMemberNotificaiton(ConsultationMemberChangeDTO consultationMemberChangeDTO)
        {
            if (consultationMemberChangeDTO == null)
            {
                return null;
            }

            return new ConsultationMemberNotificaiton()
            {
                RoomId = "",
                Members = new List<ConsultationMemberInfo>()
                {
                    consultationMemberChangeDTO.MemberInfo,
                },
                LiveTerminals = new List<TerminalInfo>()
            };
        }

        /// <summary>
        /// Deserializes each board entry's BoardData JSON into a WhiteBoardDataDTO, skipping
        /// entries that deserialize to null. Null or empty input returns an empty list. On any
        /// exception the error is logged and the list returned holds only the items parsed before
        /// the failure; the result is never null.
        /// </summary>
        internal static List<WhiteBoardDataDTO> ConvertListInteractiveBoardDataDTOToListWhiteBoardDataDTO(IList<WingInterfaceLibrary.LiveConsultation.Consultation.InteractiveBoardDataDTO> interactiveBoardDatas)
        {
            var list = new List<WhiteBoardDataDTO>();
            try
            {
                if (interactiveBoardDatas == null || interactiveBoardDatas.Count == 0)
                {
                    return list;
                }

                foreach (var data in interactiveBoardDatas)
                {
                    // The null cast selects the JsonSerializerOptions overload and means default
                    // options, so JSON property names must match the DTO's names with
                    // case-sensitive matching.
                    var dto = System.Text.Json.JsonSerializer.Deserialize<WhiteBoardDataDTO>(data.BoardData, (JsonSerializerOptions)null);
                    if (dto != null)
                    {
                        list.Add(dto);
                    }
                }

                return list;
            }
            catch (Exception ex)
            {
                Logger.WriteLineError($"DTOConverter ConvertListInteractiveBoardDataDTOToListWhiteBoardDataDTO Error:{ex}");
                return list;
            }
        }
    }
}
