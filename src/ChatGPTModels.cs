/*
 * Types used to deserialize the model-list JSON, a top-level object holding an array of entries,
 * each with an id, a creation time and an owner.
 */
using Newtonsoft.Json;

namespace SylaTra
{
	public class Datum
	{
		[JsonProperty("id")]
		public string Id { get; set; }
		[JsonProperty("created")]
		public long Created { get; set; }
		[JsonProperty("owned_by")]
		public string OwnedBy { get; set; }
	}

	public class ChatGPTModels
	{
		[JsonProperty("object")]
		public string Object { get; set; }
		[JsonProperty("data")]
		public Datum[] Data { get; set; }
	}
}
