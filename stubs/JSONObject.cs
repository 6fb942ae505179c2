/*
 * Stand-in for the JSON class the program was written against, which no package registry serves.
 * It holds only the members the program calls and hands the work on to Newtonsoft.Json. Fields
 * keep the order they were added in; Add turns the object into an array.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVVETIA
{
    class JSONObject
    {
        JToken token;

        public JSONObject()
        {
            token = new JObject();
        }

        /// <summary>
        /// Parses the text; bad JSON throws.
        /// </summary>
        public JSONObject(string json)
        {
            token = JToken.Parse(json);
        }

        JSONObject(JToken token)
        {
            this.token = token;
        }

        /// <summary>
        /// The field of that name, or null when there is none.
        /// </summary>
        public JSONObject this[string name]
        {
            get
            {
                JObject obj = token as JObject;
                JToken value = obj == null ? null : obj[name];
                return value == null ? null : new JSONObject(value);
            }
        }

        public string str
        {
            get { return (string)token; }
        }

        public long i
        {
            get { return (long)token; }
        }

        public void AddField(string name, string value)
        {
            AddField(name, new JValue(value));
        }

        public void AddField(string name, int value)
        {
            AddField(name, new JValue(value));
        }

        public void AddField(string name, float value)
        {
            AddField(name, new JValue(value));
        }

        public void AddField(string name, bool value)
        {
            AddField(name, new JValue(value));
        }

        public void AddField(string name, JSONObject value)
        {
            AddField(name, value.token);
        }

        void AddField(string name, JToken value)
        {
            ((JObject)token).Add(name, value);
        }

        public void Add(JSONObject value)
        {
            if (!(token is JArray))
            {
                token = new JArray();
            }
            ((JArray)token).Add(value.token);
        }

        public override string ToString()
        {
            return ToString(false);
        }

        public string ToString(bool pretty)
        {
            return token.ToString(pretty ? Formatting.Indented : Formatting.None);
        }
    }
}
