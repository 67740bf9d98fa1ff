/*
 * Checks the rules both OpenAI services share through ScriptedHandler, which wraps each scripted
 * string as choices[0].message.content on status 200, sends it as the raw body on any other
 * status, and counts the requests it gets.
 */
using System.Net;
using LorsaNo.Services;

namespace LorsaNo.Tests;

/// <summary>The rules both OpenAI services share: key, errors, answer shapes, the second pass.</summary>
public class OpenAiServiceTests : WithOpenAiKey
{
    [Fact]
    public async Task Without_an_api_key_no_request_is_sent()
    {
        // The base constructor has already set the key, so clearing it here comes after that; the
        // next test's constructor sets it again.
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", null);
        var handler = new ScriptedHandler("[]");

        await Assert.ThrowsAsync<InvalidOperationException>(() => new OpenAiDefectService(new HttpClient(handler)).AnalyzeAsync("p", []));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new OpenAiTestCaseService(new HttpClient(handler)).TC_AnalyzeAsync("p", []));
        Assert.Equal(0, handler.Calls);
    }

    [Fact]
    public async Task An_openai_error_body_gives_its_message()
    {
        // The 429 status and the body's error.message are expected joined into one text in the
        // exception message.
        var handler = new ScriptedHandler(HttpStatusCode.TooManyRequests, """{"error":{"message":"Rate limit reached"}}""");

        var defectError = await Assert.ThrowsAsync<InvalidOperationException>(() => new OpenAiDefectService(new HttpClient(handler)).AnalyzeAsync("p", []));
        var caseError = await Assert.ThrowsAsync<InvalidOperationException>(() => new OpenAiTestCaseService(new HttpClient(handler)).TC_AnalyzeAsync("p", []));

        Assert.Contains("429: Rate limit reached", defectError.Message);
        Assert.Contains("429: Rate limit reached", caseError.Message);
    }

    /// <summary>
    /// Four shapes of the model's content, each holding one item titled A: a bare array, the same
    /// array in a json code fence, an object whose defects value is the array written as a string,
    /// and an object with a data array.
    /// </summary>
    [Theory]
    [InlineData("""[{"title":"A"}]""")]
    [InlineData("```json\n[{\"title\":\"A\"}]\n```")]
    [InlineData("""{"defects":"[{\"title\":\"A\"}]"}""")]
    [InlineData("""{"data":[{"title":"A"}]}""")]
    public async Task The_answer_parser_reads_each_shape(string content)
    {
        var defects = await new OpenAiDefectService(new HttpClient(new ScriptedHandler(content))).AnalyzeAsync("p", []);

        Assert.Equal("A", Assert.Single(defects).Title);
    }

    [Fact]
    public async Task Pass_b_runs_when_pass_a_gives_no_item()
    {
        var defectHandler = new ScriptedHandler("""{"defects":[]}""", """{"defects":[{"title":"B"}]}""");
        var caseHandler = new ScriptedHandler("""{"testcases":[]}""", """{"testcases":[{"Title":"B"}]}""");

        var defects = await new OpenAiDefectService(new HttpClient(defectHandler)).AnalyzeAsync("p", []);
        var cases = await new OpenAiTestCaseService(new HttpClient(caseHandler)).TC_AnalyzeAsync("p", []);

        Assert.Equal("B", Assert.Single(defects).Title);
        Assert.Equal("B", Assert.Single(cases).Title);
        // The handler gives the empty answer first and the one-item answer second, so exactly two
        // calls mean pass B ran once after pass A and nothing followed.
        Assert.Equal(2, defectHandler.Calls);
        Assert.Equal(2, caseHandler.Calls);
    }
}
