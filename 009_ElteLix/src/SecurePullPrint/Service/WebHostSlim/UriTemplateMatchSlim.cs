using System;
using System.Collections.Specialized;

namespace ElteLix.SecurePullPrint.Service.WebHostSlim {
    /// <summary>
    /// The result of UriTemplateSlim.Match: the variables of the template bound to the unescaped
    /// values of the request path and query. A query variable missing from the request is not bound.
    /// </summary>
    public class UriTemplateMatchSlim {
        public UriTemplateMatchSlim(UriTemplateSlim template, NameValueCollection boundVariables) {
            Template = template;
            BoundVariables = boundVariables;
        }

        public UriTemplateSlim Template { get; }
        public NameValueCollection BoundVariables { get; }
    }
}
