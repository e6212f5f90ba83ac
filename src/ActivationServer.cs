/*
 * Holds one activation server's name and display status for listing.
 */
namespace CommonInstallPlugin
{
    class ActivationServer 
    {
        public string ServerName { get; set; }
        public string Status { get; set; }
    }
}
