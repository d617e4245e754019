/*
 * Maps the server's JSON replies to typed objects with Json.NET. Every reply type derives from
 * BasicResponseParser, which reads the shared status and errormessage fields, and adds one result
 * property typed for its endpoint. A caller deserializes the raw body with the matching static
 * Deserialize, checks Succeded, then reads Result. The standalone record types (examinee, server
 * info, user) can also be written back to JSON, and examinee records can be flattened into a URL
 * query string. The DataMember names give the JSON field names.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace DianaRestClient.JSON
{
    // -------------------------------------------------------------------------
    // BasicResponseParser
    // -------------------------------------------------------------------------
    [DataContract]
    internal class BasicResponseParser
    {
        /// <summary>
        /// Lowercase status value that marks success; Succeded and GetToken compare the lowercased
        /// status text against it.
        /// </summary>
        public static string STATUS_OK = "ok";
        public static string STATUS_ERROR = "error";

        /// <summary>
        /// Outcome flag shared by every reply type; when the field is absent it stays null and
        /// Succeded returns false.
        /// </summary>
        [DataMember(Name = "status")]
        public string Status { get; set; }

        /// <summary>
        /// Server-supplied error text, null when the reply has no errormessage field.
        /// </summary>
        [DataMember(Name = "errormessage")]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Case-insensitive success test: "ok" and "OK" both pass, while null, empty or any other
        /// value such as "error" fails.
        /// </summary>
        public bool Succeded()
        {
            return !string.IsNullOrEmpty(Status) && Status.ToLower() == STATUS_OK;
        }

        /// <summary>
        /// Reads only status and errormessage. Derived types hide this with their own Deserialize
        /// (declared new), so calling it through this class drops any result field. Json.NET
        /// returns null for the JSON literal null.
        /// </summary>
        public static BasicResponseParser Deserialize(string json)
        {
            return JsonConvert.DeserializeObject
           <BasicResponseParser>(json);
        }
    }
    // -------------------------------------------------------------------------
    // ExamineeListResponseParser
    // -------------------------------------------------------------------------
    [DataContract]
    internal class ExamineeListResponseParser : BasicResponseParser
    {
        /// <summary>
        /// Examinee records from the reply's result array; null when the field is missing or null.
        /// </summary>
        [DataMember(Name = "result")]
        public List<ExamineeParser> Result { get; set; }

        /// <summary>
        /// Hides the base method so the result array is built as ExamineeParser objects.
        /// </summary>
        public static new ExamineeListResponseParser Deserialize(string json)
        {
            return JsonConvert.DeserializeObject
           <ExamineeListResponseParser>(json);
        }
    }

    // -------------------------------------------------------------------------
    // ExamineeParser
    // -------------------------------------------------------------------------
    [DataContract]
    public class ExamineeParser
    {
        /// <summary>
        /// The JSON names given here are also the query-string keys produced by
        /// SerializeForGetRequest.
        /// </summary>
        [DataMember(Name = "identity")]
        public string Identity { get; set; }

        [DataMember(Name = "caption")]
        public string Caption { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }

        /// <summary>
        /// Kept as the raw string the server sends; no date parsing happens here.
        /// </summary>
        [DataMember(Name = "createDate")]
        public string CreateDate { get; set; }

        [DataMember(Name = "userId")]
        public string UserId { get; set; }

        /// <summary>
        /// Parses a single examinee object rather than a status-wrapped reply.
        /// </summary>
        public static ExamineeParser Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<ExamineeParser>(json);
        }

        /// <summary>
        /// Writes fields under their DataMember names, null ones included, since Json.NET keeps
        /// nulls by default.
        /// </summary>
        public static string Serialize(ExamineeParser parser)
        {
            return JsonConvert.SerializeObject(parser);
        }

        /// <summary>
        /// Builds a URL query string by round-tripping through JSON: the record is serialized, read
        /// back as a name-to-value dictionary, and each pair is written as key=value joined by
        /// &amp;. Example: Identity "a b" with everything else null gives
        /// identity=a%20b&amp;caption=&amp;path=&amp;createDate=&amp;userId= (in the dictionary's
        /// key order).
        /// </summary>
        public static string SerializeForGetRequest(ExamineeParser parser)
        {
            var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(Serialize(parser));
            // A null parser serializes to the JSON literal null, which reads back as a null
            // dictionary, so the result is an empty string.
            if (dict == null)
                return "";

            var str = new StringBuilder();
            foreach (var key in dict.Keys)
            {
                // The separator goes before every pair except the first.
                if (str.Length > 0)
                    str.Append("&");
                // Only values are escaped; keys are written as they are. Null values become an
                // empty string rather than the text null.
                str.Append(key + "=" + Uri.EscapeDataString(dict[key]?.ToString() ?? ""));
            }

            return str.ToString();
        }
    }

    // -------------------------------------------------------------------------
    // FileSizeResponseParser
    // -------------------------------------------------------------------------
    [DataContract]
    internal class FileSizeResponseParser : BasicResponseParser
    {
        /// <summary>
        /// Size as a 64-bit number; 0 when the reply has no result.
        /// </summary>
        [DataMember(Name = "result")]
        public long Result { get; set; }

        /// <summary>
        /// Same pattern as the other subclasses: shared status fields plus a typed result.
        /// </summary>
        public static new FileSizeResponseParser Deserialize(string json)
        {
            return JsonConvert.DeserializeObject
           <FileSizeResponseParser>(json);
        }
    }

    // -------------------------------------------------------------------------
    // FolderContentResponseParser
    // -------------------------------------------------------------------------
    internal class FolderContentResponseParser : BasicResponseParser
    {
        /// <summary>
        /// Typed as object, so Json.NET leaves the result as a JSON token tree (object, array or
        /// primitive) for the caller to inspect.
        /// </summary>
        [DataMember(Name = "result")]
        public object Result { get; set; }

        public static new FolderContentResponseParser Deserialize(string json)
        {
            return JsonConvert.DeserializeObject
           <FolderContentResponseParser>(json);
        }
    }

    // -------------------------------------------------------------------------
    // IntResponseParser
    // -------------------------------------------------------------------------
    [DataContract]
    internal class IntResponseParser : BasicResponseParser
    {
        /// <summary>
        /// Integer result; 0 when the field is absent.
        /// </summary>
        [DataMember(Name = "result")]
        public int Result { get; set; }

        public static new IntResponseParser Deserialize(string json)
        {
            return JsonConvert.DeserializeObject
           <IntResponseParser>(json);
        }
    }

    // -------------------------------------------------------------------------
    // ServerInfoParser
    // -------------------------------------------------------------------------
    [DataContract]
    public class ServerInfoParser
    {
        /// <summary>
        /// Server description record, read and written as a standalone object without the status
        /// wrapper.
        /// </summary>
        [DataMember(Name = "identity")]
        public string Identity { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "baseAddr")]
        public string BaseAddr { get; set; }

        [DataMember(Name = "ipAddr")]
        public string IPAddr { get; set; }

        public static ServerInfoParser Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<ServerInfoParser>(json);
        }

        public static string Serialize(ServerInfoParser parser)
        {
            return JsonConvert.SerializeObject(parser);
        }
    }

    // -------------------------------------------------------------------------
    // StringDictionaryResponseParser
    // -------------------------------------------------------------------------
    internal class StringDictionaryResponseParser : BasicResponseParser
    {
        /// <summary>
        /// Result object read as string keys mapped to string values.
        /// </summary>
        [DataMember(Name = "result")]
        public Dictionary<string, string> Result { get; set; }

        public static new StringDictionaryResponseParser Deserialize(string json)
        {
            return JsonConvert.DeserializeObject
            <StringDictionaryResponseParser>(json);
        }
    }

    // -------------------------------------------------------------------------
    // StringListResponseParser
    // -------------------------------------------------------------------------
    [DataContract]
    internal class StringListResponseParser : BasicResponseParser
    {
        /// <summary>
        /// Result array of strings; null when absent.
        /// </summary>
        [DataMember(Name = "result")]
        public List<string> Result { get; set; }

        public static new StringListResponseParser Deserialize(string json)
        {
            return JsonConvert.DeserializeObject
           <StringListResponseParser>(json);
        }
    }

    // -------------------------------------------------------------------------
    // StringResponseParser
    // -------------------------------------------------------------------------
    internal class StringResponseParser : BasicResponseParser
    {
        /// <summary>
        /// Single string result; GetToken in the HTTP utility reads the issued token from here.
        /// </summary>
        [DataMember(Name = "result")]
        public string Result { get; set; }

        public static new StringResponseParser Deserialize(string json)
        {
            return JsonConvert.DeserializeObject
           <StringResponseParser>(json);
        }
    }


    // -------------------------------------------------------------------------
    // UserListResponseParser
    // -------------------------------------------------------------------------
    [DataContract]
    class UserListResponseParser : BasicResponseParser
    {
        /// <summary>
        /// User records from the result array.
        /// </summary>
        [DataMember(Name = "result")]
        public List<UserParser> Result { get; set; }

        public static new UserListResponseParser Deserialize(string json)
        {
            return JsonConvert.DeserializeObject
           <UserListResponseParser>(json);
        }
    }

    // -------------------------------------------------------------------------
    // UserParser
    // -------------------------------------------------------------------------
    [DataContract]
    class UserParser
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "fio")]
        public string FIO { get; set; }

        /// <summary>
        /// Standalone user object with no status wrapper; Serialize below writes it back under the
        /// same field names.
        /// </summary>
        public static UserParser Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<UserParser>(json);
        }

        public static string Serialize(UserParser parser)
        {
            return JsonConvert.SerializeObject(parser);
        }
    }

    // -------------------------------------------------------------------------
    // ResponseParser<T>
    // -------------------------------------------------------------------------
    [DataContract]
    class ResponseParser<T> : BasicResponseParser
    {
        /// <summary>
        /// Generic form of the typed subclasses: T is whatever shape the result field has for a
        /// given endpoint.
        /// </summary>
        [DataMember(Name = "result")]
        public T Result { get; set; }

        /// <summary>
        /// Deserializes into the closed generic type. For example,
        /// ResponseParser&lt;int&gt;.Deserialize of {"status":"ok","result":5} gives Status ok and
        /// Result 5.
        /// </summary>
        public static new ResponseParser<T> Deserialize(string json)
        {
            return JsonConvert.DeserializeObject
            <ResponseParser<T>>(json);
        }
    }
}
