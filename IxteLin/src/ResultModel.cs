/*
 * Answers of the remote web services: ResultModel (success, error texts, returned value) and
 * BaseCommandResponse<T>.
 */
using System.Collections.Generic;

namespace IxteLin.Models
{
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
