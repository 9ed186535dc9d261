/*
 * Pairs a CodeKala with its PartFeature text.
 */
namespace IxteLin.Models.Home
{
    public class KalaFeatureModel
    {
        public long CodeKala { get; set; }
        public string PartFeature { get; set; }
    }
}
