/*
 * Records the outcome of an update step: start and end times and an exit status that starts at
 * None. The download, install and check steps share one instance and overwrite its fields; Version
 * starts as 0.0.
 */
using System;

namespace TordaVel.Updates
{
    public class UpdateResult
    {
        #region properties
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public UpdateTerminationStatus ExitStatus { get; set; }
        public Version Version { get; set; }
        #endregion

        #region constructor
        public UpdateResult()
        {
            ExitStatus = UpdateTerminationStatus.None;
            Version = new Version();
            StartTime = new DateTime();
            EndTime = new DateTime();
        }
        #endregion
    }
}
