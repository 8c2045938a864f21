/*
 * Event payload that pairs one teaching capture data item with the kind of change made to it,
 * passed to CaptureDataChanged listeners.
 */
using System;
using Alsaren.vCloud.Common.FIS.Remedicals;

namespace Alsaren.vCloud.Common.FIS.Teaching
{
    public class CaptureDataChangedArgs : EventArgs
    {
        public CaptureDataChangedArgs(ITeachingCaptureData captureData, ScanDataChangeType changeType)
        {
            CaptureData = captureData;
            ChangeType = changeType;
        }

        public ITeachingCaptureData CaptureData { get; }
        public ScanDataChangeType ChangeType { get; }
    }
}
