using System;
using System.Reflection;
using log4net;

namespace DentalShareUtils
{
    /// <summary>
    /// Keeps the id of the dongle in use. The dongle device itself is not read here.
    /// </summary>
    public static class DongleIdProvider
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static String _selectedDongleId;

        public static void SelectDongle(String dongleId)
        {
            if (String.IsNullOrWhiteSpace(dongleId))
                throw new ArgumentException("No dongle id given", "dongleId");
            _selectedDongleId = dongleId.Trim();
            log.Info("Dongle " + _selectedDongleId + " selected");
        }
    }
}
