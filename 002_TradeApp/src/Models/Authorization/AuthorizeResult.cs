/*
 * Holds the outcome of an authorization attempt: a success flag fixed at construction and an
 * optional failure reason.
 */
using TradeApp.Core.Enums;

namespace TradeApp.Models.Authorization;

internal sealed class AuthorizeResult
{
    
    
    
    public AuthorizeResult(bool isSuccess)
    {
        ServerMessage = string.Empty;
        IsSuccess = isSuccess;
        FailReason = null;
    }
    
    
    
    
    
    
    
    public AuthorizeResult(bool isSuccess, AuthorizeFailReason? failReason)
    {
        ServerMessage = string.Empty;
        IsSuccess = isSuccess;
        FailReason = failReason;
    }
    
    
    
    public bool IsSuccess { get; }
    
    
    
    public AuthorizeFailReason? FailReason { get; init; }
    
    
    
    /// <summary>
    /// Starts empty from both constructors and, unlike the other properties, can still be changed
    /// after construction.
    /// </summary>
    public string ServerMessage { get; set; }
}
