/*
 * Drives the AI helpers and Httper against ChatListener on a fixed loopback port, and checks what
 * was sent by reading what the echo sends back. xUnit makes a new AITests for each test, so every
 * test stores the provider settings and starts its own listener. Dispose closes that listener
 * before the next test binds the same port. xUnit runs the tests of one class one after another,
 * so only one listener holds the port at a time.
 */
using System.ClientModel;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SylaTra.Tests
{
    /// <summary>
    /// The AI helpers in openai.cs through the real OpenAI client, against a small chat-completions
    /// listener on the Jan provider's address (127.0.0.1:1337), picked as SetupControl does; and
    /// Httper's requests against the same listener.
    /// </summary>
    public class AITests : IDisposable
    {
        /// <summary>
        /// Every awaited call is bounded by this, so a request the listener never answers fails the
        /// test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private readonly ChatListener _jan = new ChatListener();

        public AITests()
        {
            RegistrySettings.SetValue("apiprovider", 2);
            RegistrySettings.SetValue("janaimodel", "typed-model-7b");
        }

        public void Dispose()
        {
            _jan.Dispose();
        }

        [Fact]
        public async Task ProcessEmailReturnsTheCleanedSummaryOfTheMailText()
        {
            string mail = "Hi Bob,\r\nthe meeting moves to Friday 10:00.\r\nCheers, Ann";

            // The listener echoes the last user message wrapped in a code fence and in html and
            // body tags. The asserts pass only once all of that is stripped, leaving <p>, the
            // prompt and a space at the front and " Email follows: ", the mail and </p> at the
            // end.
            string reply = await new OpenAI().ProcessEmail(mail, null).WaitAsync(Timeout);

            Assert.Equal("typed-model-7b", _jan.Model);
            Assert.StartsWith("<p>" + OpenAI.ReadPrompt + " ", reply);
            Assert.EndsWith(" Email follows: " + mail + "</p>", reply);

            reply = await new OpenAI().ProcessEmail(mail, "List the dates only.").WaitAsync(Timeout);
            Assert.StartsWith("<p>List the dates only. ", reply);
            Assert.DoesNotContain(OpenAI.ReadPrompt, reply);
        }

        [Fact]
        public async Task FixEmailSendsThePromptAndReturnsTheCleanedRewrite()
        {
            string draft = "<p>hi bob i cant come tomorow</p>";

            string reply = await new OpenAI().FixEmail(draft, OpenAI.GrammarPrompt).WaitAsync(Timeout);

            Assert.StartsWith("<p>" + OpenAI.GrammarPrompt + " ", reply);
            Assert.EndsWith(" Email follows: " + draft + "</p>", reply);
            Assert.DoesNotContain("```", reply);
            Assert.DoesNotContain("body>", reply);
        }

        [Fact]
        public async Task RefusedRequestThrowsToTheCaller()
        {
            _jan.Refuse = true;

            // The 401 reaches the test as the client's ClientResultException with its status kept,
            // so neither helper swallows a failed request.
            var error = await Assert.ThrowsAsync<ClientResultException>(() => new OpenAI().ProcessEmail("some mail", null).WaitAsync(Timeout));
            Assert.Equal(401, error.Status);
            await Assert.ThrowsAsync<ClientResultException>(() => new OpenAI().FixEmail("a draft", OpenAI.GrammarPrompt).WaitAsync(Timeout));
        }

        [Fact]
        public async Task CurlHeadersGoWithItsOwnRequestOnly()
        {
            string url = "http://127.0.0.1:1337/v1/chat/completions";
            string json = "{\"model\":\"m\",\"messages\":[{\"role\":\"user\",\"content\":\"hi\"}]}";
            var headers = new Dictionary<string, string> { { "Authorization", "Bearer sk-test" } };

            // Curl sends the extra headers with this request; the listener keeps the Authorization
            // header of the last request it read.
            await new Httper().Curl<object>(url, json, headers).WaitAsync(Timeout);
            Assert.Equal("Bearer sk-test", _jan.Authorization);

            // Null here means the second request carried no Authorization at all, so Curl's
            // headers did not stay on anything the two calls share.
            await Httper.PostAsync(url, json).WaitAsync(Timeout);
            Assert.Null(_jan.Authorization);
        }

        /// <summary>
        /// Answers POST /v1/chat/completions with a chat.completion whose content is the last user
        /// message inside a fenced, wrapped html reply; with Refuse set it answers 401. It keeps the
        /// model and the Authorization header of the last request.
        /// </summary>
        private sealed class ChatListener : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly Task _loop;
            /// <summary>
            /// Set on the test thread and read by Serve on another thread, hence volatile.
            /// </summary>
            internal volatile bool Refuse;
            /// <summary>
            /// Model and Authorization are overwritten by each request; a refused request still
            /// records Authorization but leaves Model as it was.
            /// </summary>
            internal string Model;
            internal string Authorization;

            internal ChatListener()
            {
                _listener.Prefixes.Add("http://127.0.0.1:1337/");
                _listener.Start();
                _loop = Task.Run(Serve);
            }

            private async Task Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // Close makes the pending GetContextAsync throw, which ends the loop quietly.
                    try { ctx = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // Disposing the response at the end of each pass, even after continue, sends
                    // it.
                    using var response = ctx.Response;
                    if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url!.AbsolutePath != "/v1/chat/completions")
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    // The body is parsed before the Refuse check, so a refused request is read in
                    // full and its header recorded.
                    var request = JsonNode.Parse(ctx.Request.InputStream)!;
                    Authorization = ctx.Request.Headers["Authorization"];
                    string body;
                    if (Refuse)
                    {
                        response.StatusCode = 401;
                        body = "{\"error\":{\"message\":\"invalid api key\",\"type\":\"invalid_request_error\"}}";
                    }
                    else
                    {
                        Model = (string)request["model"];
                        var messages = request["messages"]!.AsArray();
                        // Whatever the helper placed last is echoed. For example, "X" comes back
                        // as ```html, a newline, <html><body><p>X</p></body></html>, a newline and
                        // ```.
                        string user = (string)messages[messages.Count - 1]!["content"];
                        string content = "```html\n<html><body><p>" + user + "</p></body></html>\n```";
                        // A complete chat.completion object with choices and usage, the shape from
                        // which the client reads the assistant's content.
                        body = new JsonObject
                        {
                            ["id"] = "chatcmpl-test",
                            ["object"] = "chat.completion",
                            ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                            ["model"] = Model,
                            ["choices"] = new JsonArray(new JsonObject
                            {
                                ["index"] = 0,
                                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
                                ["finish_reason"] = "stop"
                            }),
                            ["usage"] = new JsonObject { ["prompt_tokens"] = 1, ["completion_tokens"] = 1, ["total_tokens"] = 2 }
                        }.ToJsonString();
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    response.ContentType = "application/json";
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes);
                }
            }

            public void Dispose()
            {
                _listener.Close();
                // The bounded wait lets Serve leave its loop without letting Dispose hang if it
                // doesn't.
                _loop.Wait(TimeSpan.FromSeconds(5));
            }
        }
    }
}
