/*
 * Builds vStation instances without a folder, so the shared FolderPath resets to the application
 * base directory.
 */
namespace Alsaren.vCloud.Common.FIS.vStation
{
    public class vStationCreator
    {
        public IvStation CreatevStation(string ipAddress, string port, int timeout)
        {
            return new vStation(ipAddress, port, timeout);
        }
    }
}
