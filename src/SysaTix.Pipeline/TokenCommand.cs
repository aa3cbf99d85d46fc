/*
 * Queued token commands: insert a token, or validate or invalidate tokens by name.
 */
using SysaTix.Core.Models;

namespace SysaTix.Pipeline;

public sealed record TokenCommand(TokenCommandType Type, Token Token);
public enum TokenCommandType { Token, Validate, Invalidate }
