/*
 * Immutable payload for Remedical.ScanDataChanged that pairs the affected scan data with the kind
 * of change reported: Added, Update or Removed.
 */
using System;

namespace Alsaren.vCloud.Common.Terminal.Remedicals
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
