/*
 * Immutable record of a recommended video width and height for one device model, identified by
 * brand, model id and model name, with every value fixed at construction.
 */
namespace Alsaren.vCloud.Common.FIS.LiveVideos
{
    public class DeviceRecommandResolution
    {
        public string Brand { get; }
        
        public string ModelId { get; }

        public string Model { get; }

        public int Width { get; }
        
        public int Height { get; }

        public DeviceRecommandResolution(string brand, string modelId, string model, int width, int height)
        {
            Brand = brand;
            this.ModelId = modelId;
            Model = model;
            Width = width;
            Height = height;
        }
    }
}
