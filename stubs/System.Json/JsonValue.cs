// Stand-in do System.Json, que nenhum registro serve aqui e cujo equivalente no Mono não tem
// acesso dynamic. Só o que o ChromeExtensionHost usa: Parse, membros lidos e gravados, Add num
// array, conversão para string e uint e ToString(); ler e escrever o JSON fica com o Newtonsoft.Json.
using System.Dynamic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Json
{
    public class JsonValue : DynamicObject
    {
        protected readonly JToken token;

        protected JsonValue(JToken token)
        {
            this.token = token;
        }

        public static JsonValue Parse(string jsonString)
        {
            return Envolver(JsonConvert.DeserializeObject<JToken>(jsonString,
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }));
        }

        private static JsonValue Envolver(JToken token)
        {
            if (token is JObject) return new JsonObject((JObject)token);
            if (token is JArray) return new JsonArray((JArray)token);
            return new JsonValue(token);
        }

        /// <summary>
        /// Um membro que o objeto não tem não é encontrado, e o acesso dynamic lança exceção.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            JToken membro = null;
            result = null;
            if (!(token is JObject) || !((JObject)token).TryGetValue(binder.Name, out membro)) return false;
            result = Envolver(membro);
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            if (!(token is JObject)) return false;
            ((JObject)token)[binder.Name] = value is JsonValue ? ((JsonValue)value).token : new JValue(value);
            return true;
        }

        /// <summary>
        /// Para uint só um número inteiro de 0 a uint.MaxValue; negativo, fracionário ou grande
        /// demais lança exceção.
        /// </summary>
        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            result = null;
            if (binder.Type == typeof(string))
                result = (string)token;
            else if (binder.Type == typeof(uint) && token.Type == JTokenType.Integer)
                result = checked((uint)(long)token);
            else
                return false;
            return true;
        }

        public override string ToString()
        {
            return token.ToString(Formatting.None);
        }
    }

    public class JsonObject : JsonValue
    {
        public JsonObject() : base(new JObject()) { }

        internal JsonObject(JObject token) : base(token) { }
    }

    public class JsonArray : JsonValue
    {
        public JsonArray() : base(new JArray()) { }

        internal JsonArray(JArray token) : base(token) { }

        public void Add(string item)
        {
            ((JArray)token).Add(item);
        }
    }
}
