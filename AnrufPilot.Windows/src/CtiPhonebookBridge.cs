/*
 * Shares one attached Repository with CTI code under a single lock; before Attach, Snapshot yields
 * an empty array and Upsert returns false.
 */
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

internal static class CtiPhonebookBridge
{
    private static readonly object Gate = new();
    private static Repository? repo;
    public static void Attach(Repository repository) { lock (Gate) repo = repository; }
    /// <summary>
    /// Contacts lacking a phone or a name are dropped, and the rest are sorted by name,
    /// culture-aware and case-insensitive.
    /// </summary>
    public static CtiPhonebookEntry[] Snapshot() { lock (Gate) return repo is null ? Array.Empty<CtiPhonebookEntry>() : repo.GetContacts(5000).Where(x=>!string.IsNullOrWhiteSpace(x.Phone)&&!string.IsNullOrWhiteSpace(x.Name)).Select(x=>new CtiPhonebookEntry(x.Phone,x.Name,x.LastSeen)).OrderBy(x=>x.Name,StringComparer.CurrentCultureIgnoreCase).ToArray(); }
    public static bool Upsert(string phone, string name) { lock (Gate) return repo!=null&&repo.SetContactNameFromCti(phone,name); }
}
