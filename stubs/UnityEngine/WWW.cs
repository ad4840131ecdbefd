// Stand-in for the engine's web and JSON helpers: WWW fetches over HTTP (HttpClient), WWWForm builds the
// form it posts, and JsonUtility fills an object's public fields (Newtonsoft.Json).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        readonly List<(string name, byte[] contents, string fileName, string mimeType)> files = new List<(string, byte[], string, string)>();

        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value ?? ""));

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType) =>
            files.Add((fieldName, contents, fileName ?? "file.dat", mimeType));

        internal HttpContent Content()
        {
            if (files.Count == 0)
                return new FormUrlEncodedContent(fields);
            var multipart = new MultipartFormDataContent();
            foreach (var field in fields)
                multipart.Add(new StringContent(field.Value), field.Key);
            foreach (var file in files)
            {
                var part = new ByteArrayContent(file.contents);
                // A null mimeType is not defaulted here, where Unity uses
                // application/octet-stream.
                part.Headers.ContentType = MediaTypeHeaderValue.Parse(file.mimeType);
                multipart.Add(part, file.name, file.fileName);
            }
            return multipart;
        }
    }

    public class WWW
    {
        static readonly HttpClient client = new HttpClient();
        volatile bool done;

        public WWW(string url) : this(url, null)
        {
        }

        public WWW(string url, WWWForm form)
        {
            Fetch(url, form);
        }

        public string error { get; private set; }
        public byte[] bytes { get; private set; } = new byte[0];
        public bool isDone => done;
        public string text => Encoding.UTF8.GetString(bytes);

        async void Fetch(string url, WWWForm form)
        {
            try
            {
                var response = form == null ? await client.GetAsync(url) : await client.PostAsync(url, form.Content());
                bytes = await response.Content.ReadAsByteArrayAsync();
                if (!response.IsSuccessStatusCode)
                    error = (int)response.StatusCode + " " + response.ReasonPhrase;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            done = true;
        }
    }

    public static class JsonUtility
    {
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json))
                return;
            try
            {
                // Newtonsoft also fills public properties and skips private [SerializeField]
                // fields, unlike Unity, which fills only public and [SerializeField] fields.
                JsonConvert.PopulateObject(json, objectToOverwrite);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }
}
