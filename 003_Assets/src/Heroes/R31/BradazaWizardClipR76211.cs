namespace Bradaza.Heroes.R31
{
    // R76.20.11 Altheron source clips; each name is also the "Base Layer.<name>" state of the source
    // bank's controller (BradazaWizardSourceBankR76211.Clip picks the clip per value).
    public enum BradazaWizardClipR76211 { LightningStart, LightningLoop, LightningEnd, Istari, WordPower }
}
