/*
 * Event payload pairing a vStationVidData with the kind of change that vStation's
 * vStationVidDataChanged event reports.
 */
using Alsaren.vCloud.Common.FIS.Remedicals;

namespace Alsaren.vCloud.Common.FIS.vStation
{
    public class vStationVidDataChangedEventArgs
    {
        public vStationVidData vStationVidData { get; }
        public ScanDataChangeType ChangeType { get; }

        public vStationVidDataChangedEventArgs(vStationVidData vidData, ScanDataChangeType changeType)
        {
            vStationVidData = vidData;
            ChangeType = changeType;
        }
    }
}
