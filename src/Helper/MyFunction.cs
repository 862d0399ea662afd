/*
 * Builds the JSON envelope the front end reads: a success flag, a total count, a message and a
 * data array.
 */
namespace ExtMVCOne.Helper {
    using System;

    using Newtonsoft.Json.Linq;

    /// <summary>
    /// 公共方法。
    /// </summary>
    public static class MyFunction {
        /// <summary>
        /// 生成前端读取的 JSON 结果。
        /// </summary>
        public static JObject WriteJObjectResult(Boolean success, Int32 totalProperty, String msg, JArray data) {
            // The keys serialize in this order.
            return new JObject {
                new JProperty("success", success),
                new JProperty("totalProperty", totalProperty),
                new JProperty("msg", msg),
                new JProperty("data", data)
            };
        }
    }
}
