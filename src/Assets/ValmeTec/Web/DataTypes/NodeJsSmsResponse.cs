/*
 * Reply of Nodejs_VerifySms. The mixed-case names still bind because Newtonsoft matches JSON keys
 * case-insensitively by default; data holds a message, request id and code.
 */
namespace Assets.ValmeTec.Web.DataTypes
{
    public class NodeJsSmsResponse
    {
        public class ErrorData 
        {
            public string Message { get; set; }
            public string RequestId { get; set; }
            public string Code { get; set; } 
        }

        public string name { get; set; }
        public string RequestId { get; set; }
        public string BizId { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
        public string SmsCode { get; set; }

        public ErrorData data { get; set; }


        public bool Success { get; set; }
    }
}
