/*
 * View data for a product list page: the breadcrumb trail and the property groups.
 */
using System.Collections.Generic;

namespace IxteLin.Models.Home
{
    public class ViewKalaListModel
    {
        public List<BreadCrumbModel> BreadCrumb { get; set; }
        public List<PropertyTypeModel> PropertyType { get; set; }
    }
}
