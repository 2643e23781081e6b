/*
 * Property-only record describing a license and the users it covers. It has no behaviour, so any
 * JSON mapping of it depends on its public property names.
 */
namespace LicenseAllInOneCalendar
{
    public class JSONLicense
    {
        public string LicenseKey { get; set; }
        public string SKU { get; set; }
        public string Domain { get; set; }
        public bool IsTrial { get; set; }
        public bool IsActive { get; set; }
        public string ExpiryDate { get; set; }
        public int allowed_user_count { get; set; }
        public string UserIds { get; set; }
    }
}
