/*
 * Event data that pairs one teaching capture data item with the kind of change reported for it;
 * both values are set once in the constructor.
 */
using System;
using Alsaren.vCloud.Common.Terminal.Remedicals;

namespace Alsaren.vCloud.Common.Terminal.Teaching
{
    public class CaptureDataChangedArgs : System.EventArgs
    {
        public ITeachingCaptureData CaptureData { get; }
        public ScanDataChangeType ChangeType { get; }

        public CaptureDataChangedArgs(ITeachingCaptureData captureData, ScanDataChangeType changeType)
        {
            CaptureData = captureData;
            ChangeType = changeType;
        }

    }
}
