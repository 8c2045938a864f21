/*
 * Turns consultation records fetched from the live consultation service into local exam info. It
 * also keeps an in-memory list of pairs linking a server patient ID to an ultrasound-machine
 * patient ID, mirrored from a SQLite store. The constructor loads every stored pair and subscribes
 * to the store's change event, and Dispose removes that subscription. Store events and
 * UpdatePatientPairInfo both change the list under the same lock. FindConsultationDetail fetches
 * and converts a consultation and attaches the matching machine ID, and
 * SwitchToLocalPatientFromFlutter raises SwitchToLocalPatientEvent with that result. Inside these
 * methods, exceptions are logged and reported as null, false or a failed result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Common.FIS.Helper;
using Alsaren.vCloud.Common.FIS.Remedicals;
using Alsaren.vCloud.FIS.CrossPlatform.Common.SQLite;
using WingInterfaceLibrary.LiveConsultation;
using WingInterfaceLibrary.LiveConsultation.Consultation;

namespace Alsaren.vCloud.Common.FIS.Consultation
{
    internal class ConsultationManagerV2 : IDisposable
    {
        /// <summary>
        /// Raised only by SwitchToLocalPatientFromFlutter, with exam info whose machine patient ID
        /// has already been filled in when a pair is known.
        /// </summary>
        public event EventHandler<vCloudExamInfo> SwitchToLocalPatientEvent;
        private readonly ILiveConsultationService _liveConsultationService;
        /// <summary>
        /// Lookups take the first entry whose PatientIdInServer matches, so the server ID acts as
        /// the key.
        /// </summary>
        private readonly IList<PatientRelationship> _patientRelationships;
        /// <summary>
        /// Serializes changes to _patientRelationships coming from the store event and from
        /// UpdatePatientPairInfo.
        /// </summary>
        private readonly object _locker = new object();
        public ConsultationManagerV2(ILiveConsultationService liveConsultationService)
        {
            _liveConsultationService = liveConsultationService;
            _patientRelationships = RemedicalSQLiteHelperV2.Instance.GetAll<PatientRelationship>();
            // The singleton helper holds a reference to this handler until Dispose unsubscribes
            // it.
            RemedicalSQLiteHelperV2.Instance.PatientRelationshipCreatedOrUpdated += OnPatientRelationshipCreatedOrUpdated;
        }

        /// <summary>
        /// Merges a pair reported by the store: an entry with the same server ID takes the new
        /// machine ID, otherwise the reported object itself is added to the list.
        /// </summary>
        private void OnPatientRelationshipCreatedOrUpdated(object sender, PatientRelationship e)
        {
            lock (_locker)
            {
                if (e == null)
                {
                    return;
                }

                var patientRelationship =
                    _patientRelationships.FirstOrDefault(x => x.PatientIdInServer == e.PatientIdInServer);
                if (patientRelationship != null)
                {
                    patientRelationship.PatientIdInUSMachine = e.PatientIdInUSMachine;
                    patientRelationship.PatientIdInServer = e.PatientIdInServer;
                }
                else
                {
                    _patientRelationships.Add(e);
                }
            }
        }

        /// <summary>
        /// deviceId comes from the response's DeviceCode, so it is set even when conversion fails
        /// afterwards; it stays null on bad arguments or an exception.
        /// </summary>
        internal vCloudExamInfo FindConsultationDetail(string consultationCode, string token, out string deviceId)
        {
            deviceId = null;
            try
            {
                // The consultation code must contain non-whitespace text, while the token only
                // needs to be non-empty.
                if (string.IsNullOrWhiteSpace(consultationCode) || string.IsNullOrEmpty(token))
                {
                    Logger.WriteLineError("ConsultationManagerV2 FindConsultationDetail Error:one of args are null,ConsultationCode:" +
                                          consultationCode + ",token is empty:" + string.IsNullOrEmpty(token));
                    return null;
                }

                var request = new FindConsultationDetailRequest
                {
                    ConsultationCode = consultationCode,
                    Token = token,
                    IsShowOriginal = true
                };
                var result = JsonRpcHelper.FindConsultationDetail(_liveConsultationService, request);
                // The response may be null, hence the null-conditional read.
                deviceId = result?.DeviceCode;
                var patientInfo = DTOConverter.ConvertConsultationDetailDTOTovCloudExamInfo(result);
                if (patientInfo == null)
                {
                    Logger.WriteLineError($"ConsultationManagerV2 FindConsultationDetail Error:Result is null");
                    return null;
                }

                // Example: with no server patient ID and consultation code "C1", the ID becomes
                // "$ConsultationCode$C1", so a consultation without a patient can still be paired
                // and found again.
                if (string.IsNullOrEmpty(patientInfo.ExamPairInfo.PatientIdInServer))
                {
                    patientInfo.ExamPairInfo.PatientIdInServer = "$ConsultationCode$" + result.ConsultationCode;
                }

                // When a stored pair matches the server ID, the local machine ID is copied in;
                // otherwise that field keeps the converter's value.
                var relation =
                    _patientRelationships.FirstOrDefault(x => x.PatientIdInServer == patientInfo.ExamPairInfo.PatientIdInServer);
                if (relation != null)
                {
                    patientInfo.ExamPairInfo.PatientIdInUSMachine = relation.PatientIdInUSMachine;
                }
                return patientInfo;
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"ConsultationManagerV2 FindConsultationDetail Error:{e}");
                return null;
            }
        }

        /// <summary>
        /// Returns failure when the request is null or no detail is found. The event runs
        /// synchronously before success is returned, so an exception from a handler is caught and
        /// returned as a failure.
        /// </summary>
        internal ResultInfoDTO SwitchToLocalPatientFromFlutter(SwitchToLocalPatientRequestDTO switchToLocalPatientRequestDTO)
        {
            try
            {
                if (switchToLocalPatientRequestDTO == null)
                {
                    return new ResultInfoDTO { IsSuccess = false, FailMessage = "ConsultationV2 SwitchToLocalPatientFromFlutter Fail:Args is null" };
                }

                // The device ID is not used here.
                var patientInfo = FindConsultationDetail(switchToLocalPatientRequestDTO.ConsultationCode,
                    switchToLocalPatientRequestDTO.Token, out var deviceId);

                if (patientInfo == null)
                {
                    return new ResultInfoDTO
                    {
                        IsSuccess = false,
                        FailMessage = "ConsultationV2 SwitchToLocalPatientFromFlutter Fail:patientInfo is null"
                    };
                }

                SwitchToLocalPatientEvent?.Invoke(this, patientInfo);
                return new ResultInfoDTO { IsSuccess = true };
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"ConsultationManagerV2 SwitchToLocalPatientFromFlutter Error:{e}");
                return new ResultInfoDTO { IsSuccess = false, FailMessage = $"ConsultationManagerV2 SwitchToLocalPatientFromFlutter Fail:{e}" };
            }
        }


        /// <summary>
        /// Both IDs must be non-empty. Returns true even when the stored pair already has the same
        /// machine ID, in which case nothing is written.
        /// </summary>
        internal bool UpdatePatientPairInfo(PatientPairInfo patientPairInfo)
        {
            try
            {
                if (patientPairInfo == null)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(patientPairInfo.PatientIdInUSMachine))
                {
                    Logger.WriteLineError("patientPairInfo PatientIdInUSMachine is null");
                    return false;
                }

                if (string.IsNullOrEmpty((patientPairInfo.PatientIdInServer)))
                {
                    Logger.WriteLineError("patientPairInfo PatientIdInServer is null");
                    return false;
                }

                lock (_locker)
                {
                    var relation =
                        _patientRelationships.FirstOrDefault(x => x.PatientIdInServer == patientPairInfo.PatientIdInServer);
                    //本地数据库中存在患者关系，但PatientIdInUSMachine不同
                    if (relation != null && relation.PatientIdInUSMachine != patientPairInfo.PatientIdInUSMachine)
                    {
                        relation.PatientIdInUSMachine = patientPairInfo.PatientIdInUSMachine;
                        RemedicalSQLiteHelperV2.Instance.CreateOrUpdatePatientRelationship(relation);
                    }
                    else if (relation == null)//本地数据库中不存在患者关系
                    {
                        var newRelation = new PatientRelationship
                        {
                            PatientIdInServer = patientPairInfo.PatientIdInServer,
                            PatientIdInUSMachine = patientPairInfo.PatientIdInUSMachine
                        };
                        // Adding to the cache first means a change event for this server ID finds
                        // the existing entry rather than adding a second one.
                        _patientRelationships.Add(newRelation);
                        RemedicalSQLiteHelperV2.Instance.CreateOrUpdatePatientRelationship(newRelation);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.WriteLineError($"ConsultationManagerV2 UpdateExamPairInfo Error:{e}");
                return false;
            }
        }

        /// <summary>
        /// Only detaches from the store event; the cached list is left unchanged.
        /// </summary>
        public void Dispose()
        {
            RemedicalSQLiteHelperV2.Instance.PatientRelationshipCreatedOrUpdated -= OnPatientRelationshipCreatedOrUpdated;
        }
    }
}
