/*
 * A tree node whose lowercase property names appear unchanged in JSON under Newtonsoft's default
 * naming. children nests sub-nodes directly, and state is an untyped object.
 */
using System.Collections.Generic;

namespace IxteLin.Models.Admin
{
    public class JsTreeNodeNoLazy
    {
        public string id { get; set; }
        public string text { get; set; }
        public int depth { get; set; }
        public List<JsTreeNodeNoLazy> children { get; set; }
        public string icon { get; set; }
        public string parentId { get; set; }
        public string parentName { get; set; }
        public object state { get; set; }
    }
}
