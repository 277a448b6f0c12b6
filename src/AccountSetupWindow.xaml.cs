/*
 * Newtonsoft.Json fills ModelsResponse from the top-level "data" array, turning each element into
 * a Model whose properties bind to the named JSON keys.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace SylaTra
{
    public class ModelsResponse
    {
        /// <summary>
        /// Stays null when the JSON has no "data" key, so callers must check before iterating.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("data")]
        public System.Collections.Generic.List<Model> Data { get; set; }
    }

    public class Model
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("object")]
        public string Object { get; set; }

        [Newtonsoft.Json.JsonProperty("created")]
        public int Created { get; set; }

        [Newtonsoft.Json.JsonProperty("owned_by")]
        public string OwnedBy { get; set; }
    }
}
