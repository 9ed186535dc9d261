/*
 * A base MVC controller that sets ViewBag.DesktopSection from the request's User-Agent just before
 * a result executes. It also reads trimmed query-string values and provides a Json helper that
 * serializes through Json.NET instead of the built-in serializer. Json only builds a
 * JsonNetResult, and MVC later calls its ExecuteResult, which writes the data straight to the
 * response output.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Security;
using System.Text;
using System.Web;
using System.Web.Mvc;

namespace IxteLin.Controllers
{
    public class BaseController : Controller
    {
        protected override void OnResultExecuting(ResultExecutingContext filterContext)
        {
            ViewBag.DesktopSection = IsDesktopMode();
            base.OnResultExecuting(filterContext);
        }
        public bool IsDesktopMode()
        {
            // A missing header becomes an empty string and so counts as desktop. The check is a
            // case-sensitive substring test, so a User-Agent containing "Android" returns false.
            string userAgent = Request.Headers["User-Agent"] ?? string.Empty;
            if (userAgent.Contains("iPhone") || userAgent.Contains("Windows Phone") || userAgent.Contains("Android"))
                return false;
            return true;
        }
        public string GetQuery(string param)
        {
            // Reads through HttpContext.Current rather than the controller's Request. A missing
            // key yields an empty string, and a value of " 42 " becomes "42".
            return (System.Web.HttpContext.Current.Request.QueryString[param] != null) ? System.Web.HttpContext.Current.Request.QueryString[param].Trim() : string.Empty;
        }

        #region JSON
        public class LowercaseContractResolver : DefaultContractResolver
        {
            protected override string ResolvePropertyName(string propertyName)
            {
                // Lowercases the whole name rather than using camelCase, so "FirstName" is written
                // as "firstname".
                return propertyName.ToLower();
            }
        }
        public class JsonNetResult : ActionResult
        {
            public object Data { get; set; }
            public bool Lowercase { get; set; }
            public JsonSerializerSettings SerializerSettings { get; set; }
            public Formatting Formatting { get; set; }

            public JsonNetResult()
            {
                SerializerSettings = new JsonSerializerSettings();
            }

            public override void ExecuteResult(ControllerContext context)
            {
                if (context == null)
                {
                    throw new ArgumentNullException("context");
                }

                HttpResponseBase response = context.HttpContext.Response;

                response.ContentType = "application/json";

                response.ContentEncoding = Encoding.UTF8;

                // When Data is null, the response gets only the JSON content type and UTF-8
                // encoding, with an empty body.
                if (this.Data != null)
                {
                    if (Lowercase)
                        SerializerSettings.ContractResolver = new LowercaseContractResolver();
                    JsonTextWriter writer = new JsonTextWriter(response.Output) { Formatting = this.Formatting };
                    using (writer)
                    {
                        JsonSerializer serializer = JsonSerializer.Create(SerializerSettings);
                        serializer.Serialize(writer, this.Data);
                        writer.Flush();
                    }
                }
            }
        }
        /// <summary>
        /// Control Json results.
        /// </summary>
        /// <returns>Json result</returns>
        protected JsonNetResult Json(object data, bool lowerCase = false)
        {
            // Formatting keeps its default of Formatting.None, and SerializerSettings is the fresh
            // instance from the constructor.
            return new JsonNetResult
            {
                Data = data,
                Lowercase = lowerCase
            };
        }
        #endregion
    }
}
