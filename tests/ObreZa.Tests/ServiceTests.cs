/*
 * Tests the pure parts of the service code: RealtimeEvent.Parse turns realtime JSON events into
 * records, TranscriptJoiner decides the spacing between pieces of text, and OpenAIProblem maps
 * HTTP statuses, event codes and error bodies to a ProblemKind and a message.
 */
using ObreZa.Core;
using Xunit;

namespace ObreZa.Tests;

public class RealtimeEventTests
{
    [Fact]
    public void Parse_reads_the_events_the_app_uses_and_keeps_the_rest_as_other()
    {
        Assert.Equal(new TranscriptEvent("i1", "hello"), RealtimeEvent.Parse(
            """{"type":"conversation.item.input_audio_transcription.completed","item_id":"i1","transcript":"hello"}"""));
        Assert.Equal(new ItemFailedEvent("i2", "bad_audio", "no"), RealtimeEvent.Parse(
            """{"type":"conversation.item.input_audio_transcription.failed","item_id":"i2","error":{"code":"bad_audio","message":"no"}}"""));
        Assert.Equal(new CommittedEvent("i3"), RealtimeEvent.Parse("""{"type":"input_audio_buffer.committed","item_id":"i3"}"""));
        // Missing fields read as empty strings, and a non-string type still parses as OtherEvent
        // with an empty type.
        Assert.Equal(new ErrorEvent("", ""), RealtimeEvent.Parse("""{"type":"error"}"""));
        Assert.Equal(new OtherEvent("session.updated"), RealtimeEvent.Parse("""{"type":"session.updated"}"""));
        Assert.Equal(new OtherEvent(""), RealtimeEvent.Parse("""{"type":5}"""));
    }
}

public class TranscriptJoinerTests
{
    [Fact]
    public void Add_joins_with_a_space_unless_punctuation_or_whitespace_says_otherwise()
    {
        var joiner = new TranscriptJoiner();
        // Each piece is trimmed and inner runs of whitespace become one space; the first piece
        // gets no leading space.
        Assert.Equal("Hello", joiner.Add("  Hello\n"));
        Assert.Equal(" big world", joiner.Add("big \t world"));
        Assert.Equal(", then", joiner.Add(", then"));
        // A piece that is only whitespace adds nothing.
        Assert.Equal("", joiner.Add(" \n "));
        Assert.Equal(" 終わり。", joiner.Add("終わり。"));
        // No space is put after "。", while "終わり。" itself still got one after "then".
        Assert.Equal("次", joiner.Add("次"));
        Assert.Equal("Hello big world, then 終わり。次", joiner.Text);
    }
}

public class OpenAIProblemTests
{
    /// <summary>
    /// 401, or the invalid_api_key code, means BadKey; 429 is Quota only with insufficient_quota,
    /// otherwise RateLimit; other statuses fall to NoAccess, Server or Other.
    /// </summary>
    [Theory]
    [InlineData(401, null, ProblemKind.BadKey)]
    [InlineData(400, "invalid_api_key", ProblemKind.BadKey)]
    [InlineData(429, "insufficient_quota", ProblemKind.Quota)]
    [InlineData(429, null, ProblemKind.RateLimit)]
    [InlineData(403, null, ProblemKind.NoAccess)]
    [InlineData(503, null, ProblemKind.Server)]
    [InlineData(404, null, ProblemKind.Other)]
    public void FromStatus_maps_statuses_and_codes(int status, string? code, ProblemKind kind) =>
        Assert.Equal(kind, OpenAIProblem.FromStatus(status, null, code).Kind);

    [Fact]
    public void FromEvent_maps_codes_and_keeps_the_message_as_detail()
    {
        Assert.Equal(ProblemKind.BadKey, OpenAIProblem.FromEvent("invalid_api_key", "").Kind);
        // An unknown code gives Other, keeps the message as Detail and shows it in Message; a
        // known kind uses its resource string as is.
        var other = OpenAIProblem.FromEvent("server_busy", "Try later");
        Assert.Equal((ProblemKind.Other, "Try later"), (other.Kind, other.Detail));
        Assert.Contains("Try later", other.Message);
        Assert.Equal(Resources.Strings.Problem_Quota, new OpenAIProblem(ProblemKind.Quota).Message);
    }

    /// <summary>
    /// Only a JSON object with an "error" object yields (type, code), and an explicit null code
    /// stays null; anything else, even non-JSON, gives two nulls.
    /// </summary>
    [Theory]
    [InlineData("""{"error":{"type":"invalid_request_error","code":"invalid_api_key"}}""", "invalid_request_error", "invalid_api_key")]
    [InlineData("""{"error":{"type":"server_error","code":null}}""", "server_error", null)]
    [InlineData("""{"text":"hi"}""", null, null)]
    [InlineData("""[1]""", null, null)]
    [InlineData("<html>Bad gateway</html>", null, null)]
    public void ReadError_reads_only_error_bodies(string body, string? type, string? code) =>
        Assert.Equal((type, code), OpenAIProblem.ReadError(body));
}
