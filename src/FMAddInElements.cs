/*
 * Defines the kinds of range change and a read-only code and name pair for collection elements.
 */
namespace PririTor
{
    using Com.Sas.Ses.OfficeIntegration.View;

    public enum RangeChangeType { SOURCE, DESTINATION, WEIGHT };

    public interface FMCollectionElement
    {
        string Code
        {
            get;
        }
        string Name
        {
            get;
        }
    }
}
