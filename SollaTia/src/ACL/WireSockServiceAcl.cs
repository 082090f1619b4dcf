/*
 * Per-operation switches for the service: each true field forbids one profile or connection
 * action, and a new instance leaves every field false.
 */
namespace SollaTia.ACL
{
    public record WireSockServiceAcl
    {
        public bool ProhibitProfileReading;
        public bool ProhibitProfileSaving;
        public bool ProhibitProfileListing;
        public bool ProhibitProfileImport;
        public bool ProhibitProfileExport;
        public bool ProhibitConnectDisconnect;
        public bool ProhibitProfileDeletion;
        public bool ProhibitProfileDuplication;
        public bool ProhibitProfileRenaming;
    };
}
