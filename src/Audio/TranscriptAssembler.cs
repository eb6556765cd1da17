using ObreZa.Core;

namespace ObreZa.Audio;

/// <summary>
/// Puts the realtime service's transcripts back in the order the audio was committed: items are
/// transcribed in parallel and may finish, or fail, in any order.
/// </summary>
public sealed class TranscriptAssembler
{
    /// <summary>Committed items not yet given out, oldest first.</summary>
    private readonly List<string> _order = [];
    /// <summary>Finished items by id; a failed one holds "".</summary>
    private readonly Dictionary<string, string> _text = [];

    /// <summary>Committed items still waiting for their transcript.</summary>
    public int Pending => _order.Count;

    /// <summary>Text heard but held back behind an unfinished earlier item, in commit order.</summary>
    public string Live => string.Join(" ", _text.Keys
        .OrderBy(id => _order.IndexOf(id) is var i and >= 0 ? i : int.MaxValue)
        .Select(id => _text[id]).Where(t => t.Trim().Length > 0));

    /// <returns>The segments this event lets out, in commit order.</returns>
    public IReadOnlyList<string> Take(RealtimeEvent e)
    {
        switch (e)
        {
            case CommittedEvent c: _order.Add(c.ItemId); break;
            case TranscriptEvent t: _text[t.ItemId] = t.Transcript; break;
            // A failed item has no text, but must not hold back the ones after it.
            case ItemFailedEvent f: _text[f.ItemId] = ""; break;
        }
        var ready = new List<string>();
        while (_order.Count > 0 && _text.Remove(_order[0], out var text))
        {
            _order.RemoveAt(0);
            if (text.Trim().Length > 0) ready.Add(text);
        }
        return ready;
    }
}
