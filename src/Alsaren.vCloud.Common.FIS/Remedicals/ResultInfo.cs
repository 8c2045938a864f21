/*
 * Carries a success flag and an error code from an operation, plus a connection variant that also
 * returns a unique code and a token.
 */
namespace Alsaren.vCloud.Common.FIS.Remedicals
{
    internal class ResultInfo
    {
        public bool IsSuccess { get; set; }
        public int ErrorCode { get; set; }
        
        public ResultInfo(bool isSuccess, int errorCode)
        {
            IsSuccess = isSuccess;
            ErrorCode = errorCode;
        }
    }

    internal class ConnectResultInfo : ResultInfo
    {
        public string UniqueCode { get; set; }
        public string Token { get; set; }
        
        /// <summary>
        /// Passes the success flag and error code to the base unchanged, then stores the two
        /// connection values.
        /// </summary>
        public ConnectResultInfo(bool isSuccess, int errorCode,string uniqueCode, string token) : base(isSuccess, errorCode)
        {
            UniqueCode = uniqueCode;
            Token = token;
        }
    }
}
