// Stands in for Alsaren.vCloud.Common.Vid2 (the .vid image-file library, not served by any registry). A .vid here is one plain
// layout: a UTF-8 JSON object {"Probe":{...},"ExtendedData":"<base64>","Images":[{"Index","Width","Height","ImageData":"<base64
// JPEG>","Visuals":[...]}]}, read when opened in ReadMode and written when a CreateMode file is disposed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Alsaren.vCloud.Common.Vid2.Visuals;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Alsaren.vCloud.Common.Vid2
{
    public enum OperationMode
    {
        ReadMode,
        CreateMode
    }

    public enum AlsarenProbeType
    {
        Sampling
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class AlsarenImageData : IDisposable
    {
        private readonly string _filePath;
        private readonly OperationMode _mode;

        [JsonProperty]
        private List<AlsarenImage> Images { get; set; } = new List<AlsarenImage>();

        [JsonProperty]
        public AlsarenProbe Probe { get; private set; }

        /// <summary>The extended data block: see VidExtendedData.FromBytes.</summary>
        [JsonProperty]
        public byte[] ExtendedData { get; private set; }

        public int ImageCount => Images.Count;

        public AlsarenImageData(string filePath, OperationMode mode = OperationMode.ReadMode)
        {
            _filePath = filePath;
            _mode = mode;
            if (mode == OperationMode.ReadMode)
            {
                JsonConvert.PopulateObject(File.ReadAllText(filePath), this);
            }
        }

        public void AddProbe(AlsarenProbe probe)
        {
            Probe = probe;
        }

        public void AddImage(AlsarenImage image)
        {
            Images.Add(image);
        }

        public AlsarenImage GetImage(int index)
        {
            return Images[index];
        }

        public void Dispose()
        {
            if (_mode == OperationMode.CreateMode)
            {
                File.WriteAllText(_filePath, JsonConvert.SerializeObject(this));
            }
        }
    }

    public class AlsarenProbe
    {
        public AlsarenProbe(string name, AlsarenProbeType type, AlsarenApplication application, double frameRate)
        {
            Name = name;
            Type = type;
            Application = application;
            FrameRate = frameRate;
        }

        public string Name { get; }

        public AlsarenProbeType Type { get; }

        public AlsarenApplication Application { get; }

        public double FrameRate { get; }
    }

    public class AlsarenApplication
    {
        public AlsarenApplication(string applicationName, string applicationId, string applicationCategoryName, string applicationCategoryId, bool isUserDefined)
        {
            ApplicationName = applicationName;
            ApplicationId = applicationId;
            ApplicationCategoryName = applicationCategoryName;
            ApplicationCategoryId = applicationCategoryId;
            IsUserDefined = isUserDefined;
        }

        public string ApplicationName { get; }

        public string ApplicationId { get; }

        public string ApplicationCategoryName { get; }

        public string ApplicationCategoryId { get; }

        public bool IsUserDefined { get; }
    }

    /// <summary>One frame: its encoded (JPEG) bytes and how it is to be shown.</summary>
    public class AlsarenImage
    {
        public AlsarenImage(int index, int width, int height, byte[] imageData)
        {
            Index = index;
            Width = width;
            Height = height;
            ImageData = imageData;
        }

        public int Index { get; }

        public int Width { get; }

        public int Height { get; }

        public byte[] ImageData { get; }

        public List<Alsaren2DVisual> Visuals { get; } = new List<Alsaren2DVisual>();
    }

    /// <summary>The .vid's extended data: named values by group (e.g. the image location of a breast, liver or thyroid scan).</summary>
    public class VidExtendedData
    {
        public Dictionary<VidExtendedDataKey, VidExtendedDataValue> Data { get; } = new Dictionary<VidExtendedDataKey, VidExtendedDataValue>();

        /// <summary>Reads the block: UTF-8 JSON [{"Group","Element","Value"}, ...]; null when the .vid has none.</summary>
        public static VidExtendedData FromBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            var extendedData = new VidExtendedData();
            foreach (var item in JArray.Parse(Encoding.UTF8.GetString(bytes)))
            {
                extendedData.Data.Add(new VidExtendedDataKey(item.Value<string>("Group"), item.Value<string>("Element")),
                    new VidExtendedDataValue(item["Value"]?.ToObject<object>()));
            }
            return extendedData;
        }
    }

    public class VidExtendedDataKey
    {
        public VidExtendedDataKey(string group, string element)
        {
            Group = group;
            Element = element;
        }

        public string Group { get; }

        public string Element { get; }
    }

    public class VidExtendedDataValue
    {
        private readonly object _value;

        public VidExtendedDataValue(object value)
        {
            _value = value;
        }

        public object GetValue()
        {
            return _value;
        }
    }

    // Image locations stored in the extended data; no file names a member, so values are read by number.
    public enum Position
    {
    }

    public enum QuadrantEnum
    {
    }

    public enum LiverPosition
    {
    }
}

namespace Alsaren.vCloud.Common.Vid2.Visuals
{
    public enum AlsarenModeType
    {
        B
    }

    public enum AlsarenUnit
    {
        Pixel
    }

    public enum AlsarenVisualAreaType
    {
        UltraSoundImageArea
    }

    /// <summary>How a 2D frame is to be shown: its imaging modes and, per area, its physical and logical coordinates.</summary>
    public class Alsaren2DVisual
    {
        public List<AlsarenMode> Modes { get; } = new List<AlsarenMode>();

        public AlsarenModeType ActiveModeType { get; set; }

        public Dictionary<AlsarenVisualAreaType, AlsarenLinearTVTissuePhysicalCoordinate> PhysicalCoordinates { get; } =
            new Dictionary<AlsarenVisualAreaType, AlsarenLinearTVTissuePhysicalCoordinate>();

        public Dictionary<AlsarenVisualAreaType, AlsarenLogicalCoordinate> LogicalCoordinates { get; } =
            new Dictionary<AlsarenVisualAreaType, AlsarenLogicalCoordinate>();
    }

    public class AlsarenMode
    {
        public AlsarenMode(string name, string displayName, AlsarenModeType type)
        {
            Name = name;
            DisplayName = displayName;
            Type = type;
        }

        public string Name { get; }

        public string DisplayName { get; }

        public AlsarenModeType Type { get; }
    }

    public class AlsarenLinearTVTissuePhysicalCoordinate
    {
        public AlsarenLinearTVTissuePhysicalCoordinate(double depthEnd, double depthStart, double width, double steer, double beamPosition)
        {
            DepthEnd = depthEnd;
            DepthStart = depthStart;
            Width = width;
            Steer = steer;
            BeamPosition = beamPosition;
        }

        public double DepthEnd { get; }

        public double DepthStart { get; }

        public double Width { get; }

        public double Steer { get; }

        public double BeamPosition { get; }
    }

    public class AlsarenLogicalCoordinate
    {
        public AlsarenLogicalCoordinate(bool isFlipHorizontal, bool isFlipVertical, AlsarenRect region, AlsarenUnit xUnit, AlsarenUnit yUnit)
        {
            IsFlipHorizontal = isFlipHorizontal;
            IsFlipVertical = isFlipVertical;
            Region = region;
            XUnit = xUnit;
            YUnit = yUnit;
        }

        public bool IsFlipHorizontal { get; }

        public bool IsFlipVertical { get; }

        public AlsarenRect Region { get; }

        public AlsarenUnit XUnit { get; }

        public AlsarenUnit YUnit { get; }
    }

    public class AlsarenRect
    {
        public AlsarenRect(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; }

        public double Top { get; }

        public double Right { get; }

        public double Bottom { get; }
    }
}
