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
        internal static bool v0L;

        /// <summary>Raised after each licence check.</summary>
        internal static event Action ClockTick;

        /// <summary>The licence is held in memory, so its status is mfZ.</summary>
        internal bool ifi;
        internal Status.LicenseStatus mfZ;
        internal int startsCounted;
        internal int daysCounted;

        internal static LicenseHost rfc()
        {
            return current;
        }

        internal static void CfR()
        {
            Action handler = ClockTick;
            if (handler != null)
                handler();
        }

        internal void VoP(Status.LicenseStatus status)
        {
            mfZ = status;
        }

        internal Status.LicenseStatus aoD()
        {
            return mfZ;
        }

        internal Storage.StorageLocation oom()
        {
            return Storage.StorageLocation.Inbuilt;
        }

        internal void zoi(Status.LicenseStatus status)
        {
            mfZ = status;
        }

        internal void poA(Status.LicenseStatus status)
        {
            mfZ = status;
        }

        internal void Csb(int starts)
        {
            startsCounted = starts;
        }

        internal void KoU(int days)
        {
            daysCounted = days;
        }

        /// <summary>The licence is lost.</summary>
        internal static void Qf2()
        {
            HardwareLicenseProvider.IsValid = false;
        }

        /// <summary>Removes the network session with this id.</summary>
        internal static void Lfq(string sessionId)
        {
            HardwareLicenseProvider.ServiceLicenseSession.RemoveSession(sessionId);
        }
    }
}
