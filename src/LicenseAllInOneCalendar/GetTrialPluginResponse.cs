/*
 * Holds the license service's JSON reply; Execute fills it by property name, then copies selected
 * values into CRM records and into the comma-joined UserResponse string.
 */
namespace LicenseAllInOneCalendar
{
    public class GetTrialPluginResponse
    {
        public string LicenseKey { get; set; }
        public string EncryptedData { get; set; }
        public string SKU { get; set; }
        public string Domain { get; set; }
        public bool IsSuccess { get; set; }
        public bool IsTrial { get; set; }
        public bool IsActive { get; set; }
        public string ExpiryDate { get; set; }
        public string LicenseStatus { get; set; }
        public string Message { get; set; }
        public int allowed_user_count { get; set; }
    }
}
