/*
 * Event data that pairs one scan data item with the kind of change made to it; both values are set
 * in the constructor and are read-only afterwards.
 */
using System;

namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    public class ScanDataChangedEventArgs : EventArgs
    {
        public IvCloudScanData ScanData { get; }
        public ScanDataChangeType ChangeType { get; }
        
        public ScanDataChangedEventArgs(IvCloudScanData scanData, ScanDataChangeType changeType)
        {
            ScanData = scanData;
            ChangeType = changeType;
        }
    }
}
