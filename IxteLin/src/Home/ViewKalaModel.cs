/*
 * View data for one product: its part, feature, pictures and like flag, plus Maliyat and Avarez
 * for the display price methods.
 */
using System.Collections.Generic;

namespace IxteLin.Models.Home
{
    public class ViewKalaModel
    {
        public KalaPartModel KalaPart { get; set; }
        public KalaFeatureModel KalaFeature { get; set; }
        public List<KalaPictureModel> KalaPicture { get; set; }
        public decimal Maliyat { get; set; }
        public decimal Avarez { get; set; }
        /// <summary>
        /// Initialized empty, so it is not null unless reassigned.
        /// </summary>
        public List<List<PropertyModel>> Property { get; set; } = new List<List<PropertyModel>>();
        public bool IsLike { get; set; }
    }
}
