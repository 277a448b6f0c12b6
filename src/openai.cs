/*
 * Wraps two ways of talking to chat-completion servers. The OpenAI class picks a provider once in
 * its constructor, decrypts the stored key and keeps one ChatClient; every later call (summarising
 * mail, reformatting replies, answering questions) builds a single user message and reads back
 * only the first content part. OpenAIRestful skips that library and posts raw JSON over HttpClient
 * to list models and send a test request, using ChatCompletionRequest and Message as the wire
 * shape. Failures in OpenAIRestful are shown in a message box and turned into empty results rather
 * than thrown.
 */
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
using OpenAI.Chat;
using System.ClientModel;
using OpenAI;

namespace SylaTra;

    #region OpenAI
/// <summary>
/// Holds one ChatClient for the life of the instance, so a provider or key change in settings takes
/// effect only on a new instance.
/// </summary>
internal class OpenAI
    {
        /// <summary>
        /// Stays null when the chosen provider has no stored key or the provider number matches no
        /// case; every method below then throws on the CompleteChatAsync call.
        /// </summary>
        private global::OpenAI.Chat.ChatClient? _client;
        /// <summary>
        /// Read only by provider 0; the other providers pass their own model names.
        /// </summary>
        private string? _model = "gpt-5-mini";
        /// <summary>
        /// Set after the first AskQuestion call of any kind, so SylaTraAIPrompt is prepended at
        /// most once per instance.
        /// </summary>
        private bool alreadyprompted = false;

        /// <summary>
        /// Product help text prepended to a question when AskQuestion is asked to answer about the
        /// program.
        /// </summary>
        private string SylaTraAIPrompt = "lorrimex is the name of an email client that has the ability to invoke AI to process received email. \r\n" +
                "Here are some details about the program, followed by a question.\r\n\r\n" +
                "lorrimex knows the IMAP and SMTP settings for Gmail, Outlook, Hotmail, Live, AOL, and Yahoo. \r\n\r\n" +
                "All other email providers require manually configured IMAP and SMTP server details.\r\n\r\n" +
                "Some email providers (including Gmail, AOL and Yahoo) require the user create an 'App Password' for lorrimex.\r\n\r\n" +
                "Email providers require an 'App Password', refer to your email providers documentation.\r\n" +
                " \r\n" +
                "To add an email account to lorrimex follow these steps:\r\n" +
                "1) Open Settings.\r\n" +
                "2) Optionally enter your Name.\r\n" +
                "3) Enter your Email Address.\r\n" +
                "4) Enter your Email App Password.\r\n\r\n" +
                "Use of AI requires your own API account, see Settings within the program or go to https://platform.openai.com/account/api-keys.\r\n" +
                " \r\n" +
                "Sending to multiple recipients: enter an email address, then hit enter.\r\n\r\n" +
                "Hover the mouse over the 'From' email (far left) to see a popup of various details about the email.\r\n\r\n" +
                "In general hover the mouse over various things to get a tooltip of helpful information.\r\n\r\n" +
                "How to include attachment(s): during Compose use Ctrl-a to add an attachment.\r\n\r\n" +
                "Received attachment(s) are automatically saved to your Downloads folder.\r\n\r\n" +
                "Double-click on an email subject to open/close the email.\r\n\r\n" +
                "lorrimex is familiar with the following email providers: Gmail, Outlook, Live, Hotmail, AOL, Yahoo.\r\n\r\n" +
                "Setting Up AI:\r\n" +
                "1) Open the Settings menu in lorrimex.\r\n" +
                "2) If you need a Chat GPT API account, click the provided link and follow the instructions. This will give you an API Key and an Org ID.\r\n" +
                "3) Enter the API Key and Org ID into the appropriate fields in lorrimex.\r\n" +
                "4) Agree to the Terms of Use.\r\n\r\n" +
                "Once you've setup AI you can test your API setup:\r\n" +
                "Go to the AI API Test section in Settings.\r\n" +
                "Follow the instructions to make a request to AI and ensure you receive an appropriate response.\r\n\r\n" +
                "There is two ways to use AI with lorrimex: manually and automatically.\r\n\r\n" +
                "Manual AI Processing: To use the manual version of AI processing, view an email and then press the robot button.\r\n\r\n" +
                "Automatic AI Processing: Received email can be automatically processed by AI. " +
                "In order to enable this feature enter a 'From' filter and/or a 'To' filter. " +
                "The filters tell lorrimex which emails should be automatically processed.\r\n\r\n" +
                "The From and To filters are specified as a comma separated list of strings. An example filter: '@mycompany.com, billy bob, mary smith @'\r\n\r\n" +
                "In this example any email from mycompany.com is processed. Notice the space in 'billy bob'. \r\n" +
                "Emails 'billy.bob@gmail.com' and 'hello@billyandbob.com' both pass the filter. \r\n" +
                "Notice the location of the '@' in 'mary smith @' Email 'maryjanesmith@outlook.com' passes the filter, " +
                "as does 'marysmithsue@yahoo.com', but 'mary@smith.com' does not.\r\n\r\n" +
                "From Filter: if specified only 'from' emails that pass this filter will be automatically processed with AI.\r\n\r\n" +
                "To Filter: if specified only 'to' emails that pass this filter will be automatically processed.\r\n\r\n" +
                "The From and To filter settings are found under the 'AI' section of Settings.\r\n\r\n" +
                "What processing does AI actually do to an email: AI will be instructed to summarize the email to be more efficiently readable.\r\n        ";



        internal OpenAI()
        {
            string filename = "SylaTraAI" + ".apikey";
            string cipher = string.Empty;
            Codec codec = new Codec(filename);

            // The stored number is cast to int, which truncates, so a stored 3.7 selects case 3.
            int apiprovider = (int)RegistrySettings.GetDoubleValue("apiprovider");
            OpenAIClientOptions options = new OpenAIClientOptions();

            // First pass only fetches the encrypted key, returning early when it is missing; case
            // 2 is absent here, so it needs no stored key.
            switch (apiprovider)
            {
                    case 0: // chatgpt
                    case 1: // deepseek
                    case 3: // openrouter
                        
                    cipher = RegistrySettings.GetStringValue($"apikey.{apiprovider}");
                    if (string.IsNullOrEmpty(cipher))return;// not configured
                    break;
                    // Reads the same stored key as case 3, so both share one credential.
                    case 4: // Grok
                    cipher = RegistrySettings.GetStringValue("apikey.3");
                    if (string.IsNullOrEmpty(cipher)) return;// not configured
                    break;
            }

            // Second pass builds the client; every case except 0 sets options.Endpoint so the
            // OpenAI library talks to another server that speaks the same protocol.
            switch (apiprovider)
            {

                case 0: // chatgpt
                    
                    if (string.IsNullOrEmpty(cipher))return;// not configured

                    // Passes the decrypted string straight in and uses the default endpoint,
                    // unlike the other cases which wrap it in an ApiKeyCredential.
                    _client = new global::OpenAI.Chat.ChatClient(_model, codec.Decrypt(cipher));
                    break;

                case 1: // deepseek
                    options.Endpoint = new Uri("https://api.deepseek.com/v1");
                    ApiKeyCredential apikey_deepseek = new ApiKeyCredential(codec.Decrypt(cipher));
                    _client = new global::OpenAI.Chat.ChatClient("deepseek-chat", apikey_deepseek, options);
                    break;

                case 2:
                    options.Endpoint = new Uri("http://127.0.0.1:1337/v1");
                    // The local server gets a fixed placeholder credential; nothing is decrypted.
                    ApiKeyCredential apikey_local = new ApiKeyCredential("nokey4u");
                    // Jan serves the model typed in the settings (janaimodel); the fixed name stays for an empty one.
                    string janmodel = RegistrySettings.GetStringValue("janaimodel");
                    _client = new global::OpenAI.Chat.ChatClient(string.IsNullOrEmpty(janmodel) ? "Jan-v1-4B-Q4_K_M" : janmodel, apikey_local, options);
                   
                    break;

                case 3:
                    options.Endpoint = new Uri("https://openrouter.ai/api/v1");
                    ApiKeyCredential apikey_openrouter = new ApiKeyCredential(codec.Decrypt(cipher));
                    _client = new global::OpenAI.Chat.ChatClient("google/gemma-3-4b-it:free", apikey_openrouter, options);
                    break;

                case 4:
                    options.Endpoint = new Uri("https://openrouter.ai/api/v1");
                    ApiKeyCredential apikey_grok = new ApiKeyCredential(codec.Decrypt(cipher));
                    _client = new global::OpenAI.Chat.ChatClient("x-ai/grok-4-fast", apikey_grok, options);
                    break;
            }




        }


        /// <summary>
        /// Makes two round trips: the first summarises with ReadPrompt, the second asks for that
        /// summary as an HTML snippet, so the result costs two requests.
        /// </summary>
        internal async Task<string> ProcessEmail2Requests(string content)
        {
           
            string full_prompt = ReadPrompt + " Text to summarize: " + content;
            var messages = new List<global::OpenAI.Chat.ChatMessage>
            {
                new global::OpenAI.Chat.UserChatMessage(full_prompt)
            };

            ChatCompletion result1 = await _client.CompleteChatAsync(messages);
            // A missing or empty first reply returns the apology at once, so the formatting
            // request is never sent.
            if (result1 == null || result1.Content == null || result1.Content.Count < 1)
                return "Sorry, AI failed to process the email";
            // Only the first content part is kept and cleaned before it becomes the second
            // request's input.
            string part1 = Util.CleanChatResponse(result1.Content[0].Text);

            string formatInstruction = "Format this text as an HTML snippet, not a full HTML document. Do not use doctype, <html>, <head>, <style> or <body> tags";
            string format_prompt = formatInstruction + " Text to format: " + part1;

            List<global::OpenAI.Chat.ChatMessage> messages2 = new List<global::OpenAI.Chat.ChatMessage>
            {
                new global::OpenAI.Chat.UserChatMessage(format_prompt)
            };

            ChatCompletion result2 = await _client.CompleteChatAsync(messages2);
            // If the second reply is empty the apology is returned and the first-pass summary is
            // dropped.
            string part2 = result2 != null && result2.Content != null && result2.Content.Count >= 1 ? Util.CleanChatResponse(result2.Content[0].Text) : "Sorry, AI failed to process the email";
            return part2;
        }

        /// <summary>
        /// Single-request variant: the HTML instruction sits in the same prompt as the summary
        /// instruction.
        /// </summary>
        internal async Task<string> ProcessEmail(string content, string? customPrompt = null)
        {
            // Both null and empty fall back to ReadPrompt, so passing "" gives the default summary.
            if(string.IsNullOrEmpty(customPrompt))
            customPrompt = ReadPrompt; 

            string formatInstruction = "Format the response as a simple HTML snippet only, DO NOT return a full HTML document.";
            string full_prompt = $"{customPrompt} {formatInstruction} Email follows: {content}";
  
            var messages = new List<global::OpenAI.Chat.ChatMessage>
            {
                new global::OpenAI.Chat.UserChatMessage(full_prompt)
            };

            ChatCompletion result1 = await _client.CompleteChatAsync(messages);
            string part1 = result1 != null && result1.Content != null && result1.Content.Count >= 1 ? Util.CleanChatResponse(result1.Content[0].Text) : "Sorry, AI failed to process the email";
            return part1;
        }

        /// <summary>
        /// The prompt is not defaulted; a null prompt interpolates as nothing and the model sees
        /// only the output instruction and the email.
        /// </summary>
        internal async Task<string> FixEmail(string text, string prompt)
        {
            string formatInstruction = "Output only the HTML snippet of the final email (no explanations or extra text).";
            string full_prompt = $"{prompt} {formatInstruction} Email follows: {text}";
            var messages = new List<global::OpenAI.Chat.ChatMessage>
            {
                new global::OpenAI.Chat.UserChatMessage(full_prompt)
            };

            ChatCompletion result1 = await _client.CompleteChatAsync(messages);
            string part1 = result1 != null && result1.Content != null && result1.Content.Count >= 1 ? Util.CleanChatResponse(result1.Content[0].Text) : "Sorry, AI failed to process the email";
            return part1;
        }

        internal async Task<string> AskQuestion(string prompt, string question, bool? sylatraai)
        {

            // A null flag counts as false.
            if (sylatraai != null && (bool)sylatraai)
            {
                if (!alreadyprompted)
                {
                    prompt = SylaTraAIPrompt + "\n\n" + prompt;
                }
            }

            // Runs after the prepend, so on the first help question an empty prompt becomes the
            // long help text and skips this default; on later calls the same empty prompt (length
            // 0, under 10) gets the brief-answer default instead.
            if (prompt == null || prompt.Length < 10)
            {
                prompt = "I am an intelligent adult with lots of live experience. Make your answer brief and to the point, and do not include disclaimers.";
            }



            // Set even when sylatraai is false, so a plain question first means help text is
            // never prepended later.
            alreadyprompted = true;

            var messages = new List<global::OpenAI.Chat.ChatMessage>
            {
                new global::OpenAI.Chat.UserChatMessage(prompt + " Question follows: " + question)
            };

            // Unlike the other methods, failures here are caught: the message is shown and an
            // empty string returned.
            try
            {
                ChatCompletion result1 = await _client.CompleteChatAsync(messages);
                string part1 = result1 != null && result1.Content != null && result1.Content.Count >= 1 ? Util.CleanChatResponse(result1.Content[0].Text) : "Sorry, ChatGPT failed to process the email";
                return part1;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return string.Empty;
            }



        }

        /// <summary>
        /// Default summary instruction for ProcessEmail and the first pass of
        /// ProcessEmail2Requests; being public static and not readonly, any code can replace it for
        /// all instances.
        /// </summary>
        public static string ReadPrompt = "You are a professional editor and email assistant.\r\nOptimize the following incoming email for efficient reading. \r\nRemove disclaimers, emotion, signatures, legal notices.\r\nPresent the information in an easy to reference format with bullet points, short summaries, etc.\r\nDo not add additional information or your own comments.";
        /// <summary>
        /// Instruction text for refining a reply into a ready-to-send version, in the same mutable
        /// public static form as ReadPrompt.
        /// </summary>
        public static string GrammarPrompt = "You are a professional editor and email assistant.\r\nYour task is to refine a user-provided email reply and return a final, ready-to-send version.\r\nCorrect any spelling, grammar, punctuation, or formatting errors.\r\nEnsure the tone is professional, courteous, and polite.\r\nPreserve the writer’s original voice and personality.\r\nDo not add your own comments";


    }
#endregion


#region OpenAIRestful
    /// <summary>
    /// Talks to any server using the common chat-completion routes by appending /v1 paths to the
    /// given base URL, creating a fresh HttpClient per call.
    /// </summary>
    public class OpenAIRestful
    {
        private readonly string _baseUrl;
        private readonly string _apiKey;

        public OpenAIRestful(string baseUrl, string apiKey)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            _apiKey = apiKey;
        }

        /// <summary>
        /// Any failure (network, non-2xx status, bad JSON) is shown and yields an empty list, so
        /// callers never see an exception from here.
        /// </summary>
        public async Task<List<Model>> GetModelsAsync()
        {
            string url = _baseUrl + "/v1/models";
            try
            {
                using HttpClient client = new HttpClient();
                AddAuthorizationHeader(client);

                HttpResponseMessage response = await client.GetAsync(url);
                // Turns a non-2xx status into an exception so it lands in the catch below.
                response.EnsureSuccessStatusCode();

                string content = await response.Content.ReadAsStringAsync();
                var models = JsonConvert.DeserializeObject<ModelsResponse>(content);
                return models.Data;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error fetching models: " + ex.Message);
                return new List<Model>();
            }


        }

        /// <summary>
        /// Returns the reply text, or an empty string on any failure; the reply is also shown in a
        /// message box with its token count.
        /// </summary>
        public async Task<string> MakeRequestAsync(string model, string userQuery, string systemPrompt = "You are a helpful assistant.", int maxTokens = 4096)
        {
            string url = _baseUrl + "/v1/chat/completions";

            // Stream is false so the server returns one complete JSON body, which the code below
            // parses in a single read.
            var requestBody = new ChatCompletionRequest
            {
                Model = model,
                Messages = new List<Message>
                {
                    new Message { Role = "system", Content = systemPrompt },
                    new Message { Role = "user", Content = userQuery }
                },
                Stream = false,
                MaxTokens = maxTokens,
                Stop = null,
                FrequencyPenalty = 0f,
                PresencePenalty = 0f,
                Temperature = 0f,
                TopP = 0.95f
            };

            try
            {
                // The wait cursor is set before any await and restored in finally, so it resets on
                // success, error return and exception alike.
                Mouse.OverrideCursor = Cursors.Wait;
                using (var client = new HttpClient())
                {
                    AddAuthorizationHeader(client);

                    // Serialised through the JsonProperty names on ChatCompletionRequest, giving
                    // the snake_case fields the protocol expects.
                    var content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(url, content);
                    var result = await response.Content.ReadAsStringAsync();

                    // The error body is read before the status check so the server's own message
                    // can be shown.
                    if (!response.IsSuccessStatusCode)
                    {
                        try
                        {
                            // Expects the usual error shape; a body that is not JSON makes Parse
                            // throw and the raw text is shown instead.
                            var errorObj = JObject.Parse(result);
                            var message = errorObj["error"]?["message"]?.ToString() ?? "Unknown error";
                            MessageBox.Show("Error: " + message);
                            return string.Empty;
                            
                        }
                        catch
                        {
                            MessageBox.Show("Unexpected error: " + result);
                            return string.Empty;
                        }
                    }

                    var jsonObj = JObject.Parse(result);
                    // Each null-conditional step falls back to "No response" when choices, message
                    // or content is missing.
                    var responseText = jsonObj["choices"]?[0]?["message"]?["content"]?.ToString().Trim() ?? "No response";
                    // Servers that omit usage report 0 tokens.
                    int tokensUsed = jsonObj["usage"]?["total_tokens"]?.ToObject<int>() ?? 0;
                    MessageBox.Show($"{responseText}\nTokens used: {tokensUsed}", "AI Response");
                    return responseText;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception: " + ex.Message);
                return string.Empty;
            }
            finally
            {
                // Sets the plain arrow instead of clearing the override, which would restore each
                // control's own cursor.
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        private void AddAuthorizationHeader(HttpClient client)
        {
            // An empty key sends no Authorization header, which lets servers that need no key be
            // used.
            if (!string.IsNullOrEmpty(_apiKey))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            }
        }
    }

    /// <summary>
    /// Request body for the chat-completion route; each JsonProperty maps a C# property to its wire
    /// field name.
    /// </summary>
    public class ChatCompletionRequest
    {
        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("messages")]
        public List<Message> Messages { get; set; }

        [JsonProperty("stream")]
        public bool Stream { get; set; }

        [JsonProperty("max_tokens")]
        public int MaxTokens { get; set; }

        [JsonProperty("stop")]
        public List<string> Stop { get; set; }

        [JsonProperty("frequency_penalty")]
        public float FrequencyPenalty { get; set; }

        [JsonProperty("presence_penalty")]
        public float PresencePenalty { get; set; }

        [JsonProperty("temperature")]
        public float Temperature { get; set; }

        [JsonProperty("top_p")]
        public float TopP { get; set; }
    }

    /// <summary>
    /// One chat turn in the request; MakeRequestAsync sends a system turn followed by a user turn.
    /// </summary>
    public class Message
    {
        [JsonProperty("role")]
        public string Role { get; set; } // "system", "user", or "assistant"

        [JsonProperty("content")]
        public string Content { get; set; }
    }
#endregion
