/*
 * Prefixes each Debug, Warning and Error message with the name of the calling member, which
 * CallerMemberName fills in at compile time, so a call from Load logs "Load: text".
 */
using System.Runtime.CompilerServices;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.DataVault.Utilities.Extensions;

/// <summary>Log lines that name the member that wrote them.</summary>
public static class LogExtensions
{
    public static void Debug_(this ILog log, string message, [CallerMemberName] string caller = "") => log.Debug($"{caller}: {message}");
    public static void Warning_(this ILog log, string message, [CallerMemberName] string caller = "") => log.Warning($"{caller}: {message}");
    public static void Error_(this ILog log, string message, [CallerMemberName] string caller = "") => log.Error($"{caller}: {message}");
}
