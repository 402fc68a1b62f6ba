/*
 * HTTP routes for reading or cancelling an operation by ID, using GET and DELETE on one template
 * with domain and username as query parameters, both anonymous.
 */
using System;
using ElteLix.SecurePullPrint.Service.WebHostSlim;

namespace ElteLix.SecurePullPrint.Service
{
	[ServiceContract]
	public interface IOperationSupport
	{
		[WebInvoke(Method = "GET", UriTemplate = "Operations/{operationId}?domain={domain}&username={username}", AllowAnonymous = true)]
		OperationStatus GetOperationStatus(string domain, string username, Guid operationId);

		[WebInvoke(Method = "DELETE", UriTemplate = "Operations/{operationId}?domain={domain}&username={username}", AllowAnonymous = true)]
		OperationStatus CancelOperation(string domain, string username, Guid operationId);
	}
}
