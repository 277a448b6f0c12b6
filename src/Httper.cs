/*
 * Sends GET and POST requests through one shared HttpClient and returns the response body as text.
 * A non-success status throws through EnsureSuccessStatusCode. Curl puts the caller's headers
 * on its own request only, so no later request sends them. testchat decrypts a stored key into a
 * bearer header, then uses Curl to list models and to post one chat request.
 */
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace SylaTra
{
	internal class Httper
	{
		/// <summary>
		/// Shared by the static methods and every instance; headers go on each request, not here.
		/// </summary>
		static readonly HttpClient client = new HttpClient();

		internal static async Task<string> GetAsync(string url)
		{
			HttpResponseMessage response = await client.GetAsync(url);
			response.EnsureSuccessStatusCode();
			string body = await response.Content.ReadAsStringAsync();
			return body;
		}


		internal static async Task<string> PostAsync(string url, string json)
		{
			HttpContent content = new StringContent(json, Encoding.UTF8, "application/json");
			HttpResponseMessage response = await client.PostAsync(url, content);
			response.EnsureSuccessStatusCode();
			string body = await response.Content.ReadAsStringAsync();
			return body;
		}

		/// <summary>
		/// When post is false, json is ignored and a GET is sent.
		/// </summary>
		internal async Task<string> Curl<T>(string url, string json, Dictionary<string, string> headers, bool post = true)
		{
			HttpContent content = null;
			var request = new HttpRequestMessage(post ? HttpMethod.Post : HttpMethod.Get, url);

			foreach (var h in headers)
			{
				request.Headers.Add(h.Key, h.Value);
			}

			if (post)
			{
				// A null or empty json sends the POST with no body.
				if (!string.IsNullOrEmpty(json))
				{
					content = new StringContent(json, Encoding.UTF8, "application/json");
				}
				request.Content = content;
				var response1 = await client.SendAsync(request);
				response1.EnsureSuccessStatusCode();
				string body1 = await response1.Content.ReadAsStringAsync();
				return body1;
			}

			var response = await client.SendAsync(request);
			response.EnsureSuccessStatusCode();
			string body = await response.Content.ReadAsStringAsync();
			return body;
		}

		internal void test()
		{
			testjan();
		}

		internal async void testjan()
		{
		}

		internal async void testchat()
		{
			Httper helper = new Httper();


			Codec codec = new Codec("myezinbox" + ".apikey");
			string apikey = RegistrySettings.GetStringValue("apikey");
			string orig = codec.Decrypt(apikey);
			Dictionary<string, string> headers = new Dictionary<string, string>() { { "Authorization", "Bearer " + orig } };

			//1// Get info about GPT models - you will need a token to access
			string getit = "https://api.openai.com/v1/models";
			string json = await helper.Curl<object>(getit, null, headers, false);
			var models = JsonConvert.DeserializeObject<ChatGPTModels>(json);
			// Created is treated as Unix time, and reading Data[0] needs at least one model entry.
			DateTime datum1 = Util.unix2DateTime(models.Data[0].Created);


			//2// Access API

			var x = new { model = "gpt-3.5-turbo", messages = new List<object>() { new { role = "system", content = "You are a smart AI." }, new { role = "user", content = "what year was Elvis born and where" } } };

			string posit = "https://api.openai.com/v1/chat/completions";
			// Serializes to a model name plus a messages array of role/content pairs, system first
			// and then user.
			json = JsonConvert.SerializeObject(x);
			string body = await helper.Curl<object>(posit, json, headers);
		}
	}
}
