using System;
using Licensing;

namespace Runtime2
{
    /// <summary>
    /// The program's view of the licence: one current instance holds its status and the counts
    /// the trial limits keep. The terms are handed in memory, so the storage is always Inbuilt.
    /// </summary>
    internal class LicenseHost
    {
        private static readonly LicenseHost current = new LicenseHost();

        /// <summary>A licence has been asked for.</summary>
        internal static bool Requested;

        /// <summary>Raised after each licence check.</summary>
        internal static event Action CheckCompleted;

        /// <summary>The licence is held in memory, so its status is CurrentStatus.</summary>
        internal bool HeldInMemory;
        internal Status.LicenseStatus CurrentStatus;
        internal int startsCounted;
        internal int daysCounted;

        internal static LicenseHost Current()
        {
            return current;
        }

        internal static void RaiseCheckCompleted()
        {
            Action handler = CheckCompleted;
            if (handler != null)
                handler();
        }

        internal void SetStatus(Status.LicenseStatus status)
        {
            CurrentStatus = status;
        }

        internal Status.LicenseStatus GetStatus()
        {
            return CurrentStatus;
        }

        internal Storage.StorageLocation GetStorageLocation()
        {
            return Storage.StorageLocation.Inbuilt;
        }

        internal void RecordStatusOnHdd(Status.LicenseStatus status)
        {
            CurrentStatus = status;
        }

        internal void RecordStatusInExternalAssembly(Status.LicenseStatus status)
        {
            CurrentStatus = status;
        }

        internal void SetStartsCounted(int starts)
        {
            startsCounted = starts;
        }

        internal void SetDaysCounted(int days)
        {
            daysCounted = days;
        }

        /// <summary>The licence is lost.</summary>
        internal static void LoseLicense()
        {
            HardwareLicenseProvider.IsValid = false;
        }

        /// <summary>Removes the network session with this id.</summary>
        internal static void RemoveSession(string sessionId)
        {
            HardwareLicenseProvider.ServiceLicenseSession.RemoveSession(sessionId);
        }
    }
}
