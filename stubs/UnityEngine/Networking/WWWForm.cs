// Stand-in for UnityEngine.WWWForm (Unity engine): a form of text fields, sent URL-encoded as the engine sends a form
// that holds no files.
using System.Collections.Generic;
using System.Text;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWWForm
    {
        private readonly List<string> fields = new List<string>();

        public void AddField(string fieldName, string value) => fields.Add(UnityWebRequest.EscapeURL(fieldName) + "=" + UnityWebRequest.EscapeURL(value));

        internal byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields));
    }
}
