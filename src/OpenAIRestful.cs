using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace SylaTra
{
    /// <summary>
    /// Demonstrates how to implement
    /// /v1/chat/completions using only
    /// HttpClient + JSON. No OpenAI SDK needed.
    /// </summary>
    public class OpenAIRestful
    {
        private readonly string _baseUrl;  
        private readonly string _apiKey;   
        // e.g. "http://127.0.0.1:3040/hello" or "https://api.openai.com"
        // If local with no auth, pass null or empty for apiKey

        public OpenAIRestful(string baseUrl, string apiKey)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            _apiKey = apiKey;
        }

        /// <summary>
        /// Retrieve a list of available models from the given endpoint (e.g. GET /v1/models).
        /// Returns a list of Model objects.
        /// </summary>
        public async Task<List<Model>> GetModelsAsync()
        {
            // Construct the full endpoint: e.g. "http://127.0.0.1:3040/hello/v1/models"
            string url = _baseUrl + "/v1/models";

            try
            {
                // A new HttpClient per call keeps the auth header scoped to this request, at the
                // cost of a fresh connection each time.
                using (HttpClient client = new HttpClient())
                {
                    // If an API key is needed, add the standard Bearer header
                    ApplyAuthHeadersIfNeeded(client);

                    // GET the models
                    HttpResponseMessage response = await client.GetAsync(url);
                    // A non-success status throws here, which the catch below turns into a message
                    // and an empty list.
                    response.EnsureSuccessStatusCode();

                    string json = await response.Content.ReadAsStringAsync();

                    // Deserialize JSON into our DTO
                    var modelsResponse = JsonConvert.DeserializeObject<ModelsResponse>(json);

                    // Null if the body lacks "data" or is the JSON literal null. That case becomes
                    // an exception that is shown and handled, yielding an empty list.
                    return modelsResponse.Data;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error fetching models: " + ex.Message);
                // Callers cannot tell a failed fetch from a server that lists no models. Both
                // return an empty list.
                return new List<Model>();
            }
        }

        /// <summary>
        /// Makes a request to /v1/chat/completions 
        /// and returns the assistant's text response, or empty.
        /// </summary>
        public async Task<string> MakeRequestAsync(string model, string userQuery, string systemPrompt = "You are a helpful assistant.", int maxTokens = 4096)
        {
            // Our local server might be configured for "POST /chat" style, but
            // assume we want the OpenAI-like endpoint at "http://127.0.0.1:3040/hello/v1/chat/completions":
            string url = _baseUrl + "/v1/chat/completions";

            // Build request body
            var requestBody = new ChatCompletionRequest
            {
                Model = model,
                Messages = new List<Message>
                {
                    new Message { Role = "system", Content = systemPrompt },
                    new Message { Role = "user",   Content = userQuery }
                },
                Stream = false,
                MaxTokens = maxTokens,
                Stop = null,
                FrequencyPenalty = 0.0f,
                PresencePenalty = 0.0f,
                Temperature = 0.0f,
                TopP = 0.95f
            };

            try
            {
                // Set before the request and always reset in finally, so the wait cursor never
                // stays on after an error. This must run on the UI thread.
                Mouse.OverrideCursor = Cursors.Wait;
                using (HttpClient client = new HttpClient())
                {
                    // If an API key is needed, add the standard Bearer header
                    ApplyAuthHeadersIfNeeded(client);

                    // Serialize the request into JSON
                    string json = JsonConvert.SerializeObject(requestBody);
                    StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

                    // POST to /v1/chat/completions
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    // The body is read before the status check so the error path can show the
                    // server's own message.
                    string rawJson = await response.Content.ReadAsStringAsync();

                    // If the HTTP status is not a success, it's an error
                    if (!response.IsSuccessStatusCode)
                    {
                        // Error bodies that are not JSON, or that are JSON without error.message,
                        // fall back to showing the raw text or "Unknown error".
                        try
                        {
                            JObject errJson = JObject.Parse(rawJson);
                            string errMsg = errJson["error"]?["message"]?.ToString() ?? "Unknown error";
                            MessageBox.Show("Error: " + errMsg);
                            return string.Empty;
                        }
                        catch
                        {
                            MessageBox.Show("Unexpected error: " + rawJson);
                            return string.Empty;
                        }
                    }

                    // Throws if a success body is not JSON. The outer catch reports it and returns
                    // an empty string.
                    JObject parsed = JObject.Parse(rawJson);

                    // Try to extract: choices[0].message.content
                    string text = parsed["choices"]?[0]?["message"]?["content"]?.ToString().Trim()
                                  ?? "No response";

                    // Tokens used
                    int totalTokensUsed = parsed["usage"]?["total_tokens"]?.ToObject<int>() ?? 0;

                    // Every successful reply is also shown in a dialog with the total token count,
                    // which is 0 when the server omits usage.
                    MessageBox.Show($"{text}\nTokens used: {totalTokensUsed}",
                                    "AI Response");

                    return text;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception: " + ex.Message);
                return string.Empty;
            }
            finally
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// If we have an API key, use "Authorization: Bearer &lt;apiKey&gt;"
        /// (Typical OpenAI approach).
        /// </summary>
        private void ApplyAuthHeadersIfNeeded(HttpClient client)
        {
            // With a null or empty key no Authorization header is sent, which suits local servers
            // that need no authentication.
            if (!string.IsNullOrEmpty(_apiKey))
            {
                client.DefaultRequestHeaders.Authorization
                    = new AuthenticationHeaderValue("Bearer", _apiKey);
            }
        }
    }

    /// <summary>
    /// DTO for /v1/chat/completions request
    /// </summary>
    public class ChatCompletionRequest
    {
        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("messages")]
        public List<Message> Messages { get; set; }

        // Additional chat-completion fields you might see:
        [JsonProperty("stream")]
        public bool Stream { get; set; }

        /// <summary>
        /// Serialized as max_tokens. Defaults to 4096 in MakeRequestAsync, and the server may cap
        /// it lower.
        /// </summary>
        [JsonProperty("max_tokens")]
        public int MaxTokens { get; set; }

        /// <summary>
        /// Generation stops at the first occurrence of any listed string, and that string is
        /// excluded from the returned text.
        /// </summary>
        [JsonProperty("stop")]
        public List<string> Stop { get; set; }

        [JsonProperty("frequency_penalty")]
        public float FrequencyPenalty { get; set; }

        [JsonProperty("presence_penalty")]
        public float PresencePenalty { get; set; }

        [JsonProperty("temperature")]
        public float Temperature { get; set; }

        /// <summary>
        /// With temperature 0 sampling is effectively greedy, so top_p has little practical effect
        /// here.
        /// </summary>
        [JsonProperty("top_p")]
        public float TopP { get; set; }
    }
}
