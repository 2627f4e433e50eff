/*
 * Supplies a change-notification base class and an immutable result type for service calls.
 * SetProperty compares the stored and new values with the default equality comparer, writes only
 * on a real change and then raises PropertyChanged, so callers can use its return value to trigger
 * follow-up work. ServiceResponse instances come only from the Success and Failure factories.
 * FromResponse turns a status code and a JSON body into one of them, passing the status code
 * through unchanged in every case.
 */
#nullable enable
namespace Annotations { using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
public abstract class ObservableObject : global::System.ComponentModel.INotifyPropertyChanged
{
public event PropertyChangedEventHandler? PropertyChanged;
/// <summary>
/// When the name argument is omitted, the language fills in the calling member's name, so a
/// property setter can call SetProperty(ref field, value) and the event names that property.
/// </summary>
protected bool SetProperty<T>(ref T field, T value, [global::System.Runtime.CompilerServices.CallerMemberName] string? propriete = null)
{
// An equal value means no assignment and no event, and the caller gets false.
if (global::System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) { return false; }
field = value;
OnPropertyChanged(propriete);
return true;
}
protected void OnPropertyChanged([global::System.Runtime.CompilerServices.CallerMemberName] string? propriete = null)
=>  PropertyChanged?.Invoke(this, new global::System.ComponentModel.PropertyChangedEventArgs(propriete));
}
}
namespace Annotations { using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
public sealed class ServiceResponse
{
public const string UnknownRouteCode = "ROUTE_INCONNUE";
public const string UnreadableResponseCode = "REPONSE_ILLISIBLE";
private readonly int statusCode;
private readonly bool isSuccess;
private readonly global::Core.DataBag payload;
private readonly string? errorCode;
private readonly string errorMessage;
private readonly global::Core.DataBag? details;
public int StatusCode
=>  statusCode;
public bool IsSuccess
=>  isSuccess;
public global::Core.DataBag Payload
=>  payload;
public string? ErrorCode
{
get { return errorCode; }
}
public string ErrorMessage
=>  errorMessage;
public global::Core.DataBag? Details
{
get { return details; }
}
private ServiceResponse(int statusCode, bool isSuccess, global::Core.DataBag payload, string? code, string message, global::Core.DataBag? details)
{
this.statusCode = statusCode;
this.isSuccess = isSuccess;
this.payload = payload;
errorCode = code;
errorMessage = message;
this.details = details;
}
public static global::Annotations.ServiceResponse Success(global::Core.DataBag payload, int statusCode = 200)
=>  new global::Annotations.ServiceResponse(statusCode, true, payload, null, global::Resources.Messages.a(), null);
public static global::Annotations.ServiceResponse Failure(string code, string message, global::Core.DataBag? details = null, int statusCode = 400)
=>  new global::Annotations.ServiceResponse(statusCode, false, new global::Core.DataBag(), code, message, details);
public static global::Annotations.ServiceResponse FromResponse(int statusCode, string? corps)
{
// A 404, or a null or empty body, becomes a failure before any parsing is tried.
if (((statusCode == 404) || string.IsNullOrEmpty(corps)))
{
return global::Annotations.ServiceResponse.Failure(global::Resources.Messages.dq(), global::App.Commands.Localizer.Translate(global::Resources.Messages.dR()), null, statusCode);
}
global::Core.DataBag data;
global::Core.DataBag error;
try
{
data = global::Core.Json.ParseObject(corps);
}
catch (Exception exception) when ((((exception) is global::Core.ServiceException) || ((exception) is FormatException)) || ((exception) is InvalidOperationException))
{
return global::Annotations.ServiceResponse.Failure(global::Resources.Messages.dr(), global::App.Commands.Localizer.Translate(global::Resources.Messages.dS()), null, statusCode);
}
// The status code does not decide success. A 200 whose flag is missing or false still goes down
// the error path.
if (data.GetBool(global::Resources.Messages.ds(), false) == true)
{
return global::Annotations.ServiceResponse.Success(data.GetBag(global::Resources.Messages.dT()) ?? new global::Core.DataBag(), statusCode);
}
error = data.GetBag(global::Resources.Messages.dt());
if (error == null)
{
return global::Annotations.ServiceResponse.Failure(global::Resources.Messages.dr(), global::App.Commands.Localizer.Translate(global::Resources.Messages.dS()), null, statusCode);
}
// Each missing field in the error object falls back to a resource value, and details may stay
// null.
return global::Annotations.ServiceResponse.Failure(error.GetString(global::Resources.Messages.dU()) ?? global::Resources.Messages.dr(), error.GetString(global::Resources.Messages.du()) ?? global::Resources.Messages.a(), error.GetBag(global::Resources.Messages.dV()), statusCode);
}
}
}
