/*
 * Modes an edit page can open in (new or existing, text or wizard) and the network settings
 * sections it can jump to, with None meaning none.
 */
namespace SollaTia.Pages
{
    public enum EditMode
    {
        NewWizard,
        NewText,
        Text,
        Wizard,
        WizardSplitTunneling,
    }

    public enum NetworkSettingsSection
    {
        None,
        SectionDpi,
        SectionSplitTunneling,
        SectionVirtualAdapter,
        SectionKillSwitch,
        SectionTerminateTcp,
        SectionBypassLanTraffic,
        SectionAutomaticReconnect,
        SectionAppConnectionTimeout
    }
}
