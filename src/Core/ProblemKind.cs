/*
 * Eight failure categories, with Other as a catch-all for anything unlisted.
 */
namespace ObreZa.Core;

// What went wrong.
public enum ProblemKind
{
    BadKey,
    NoKey,
    Quota,
    RateLimit,
    NoAccess,
    Network,
    Server,
    Other
}
