/*
 * Groups PropertyModel values under one PropertyName.
 */
using System.Collections.Generic;

namespace IxteLin.Models.Home
{

    public class PropertyTypeModel
    {
        public string PropertyName { get; set; }
        public List<PropertyModel> PropertyValues { get; set; }
    }
}
