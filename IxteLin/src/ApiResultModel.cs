/*
 * Answers of the remote web services: ResultModel (success, error texts, returned value) and
 * BaseCommandResponse<T>. ApiResultModel holds no members of its own.
 */
using System.Collections.Generic;

namespace IxteLin.Models
{
    public class ApiResultModel
    {
    }

    public class ResultModel
    {
        public bool Result { get; set; }
        public List<string> ErrorMessage { get; set; }
        public object ReturnValue { get; set; }
    }

    public class BaseCommandResponse<T>
    {
        public T Data { get; set; }
    }
}
