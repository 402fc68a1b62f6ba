/*
 * Contract exposing an authentication mode and a method that takes a CallContext and returns a
 * string.
 */
using System;
namespace ElteLix.IppCore
{

    public interface IUserAuthenticator
    {
        UserAuthenciationMode Mode { get; }
        String Authenticate(CallContext callContext);
    }
}
