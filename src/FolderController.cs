/*
 * Serves a folder tree under an upload directory as JSON, where List returns the direct subfolders
 * of a node, Add creates one folder and Delete removes one with its contents. Each action appends
 * a client-supplied node path to root, maps it to a disk path and checks it with IsInRoot before
 * touching the disk. Node ids are paths relative to root that begin and end with "/", so a child
 * id is the parent id plus the name plus "/". Exceptions are caught, and their message is returned
 * with success false through MyFunction.WriteJObjectResult.
 */
namespace ExtMVCOne.Controllers {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Web;
    using System.Web.Mvc;

    using Newtonsoft.Json.Linq;

    using ExtMVCOne.Helper;

    /// <summary>
    /// 目录操作。
    /// </summary>
    public class FolderController : Controller {
        /// <summary>
        /// Virtual base path that every node path is appended to, so node "/a/" maps from
        /// "../upload/a/".
        /// </summary>
        private string root = "../upload";

        private Boolean IsInRoot(String path) {
            // GetFullPath collapses ".." segments, and trimming trailing separators lets "upload\"
            // equal "upload". The separator appended in StartsWith keeps a sibling such as
            // "upload2" from matching. Comparison ignores case.
            String rootPath = Path.GetFullPath(this.Server.MapPath(this.root)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            String fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return fullPath.Equals(rootPath, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 目录列表。
        /// </summary>
        public JObject List() {
            Boolean success = false;
            String msg = "";
            JArray data = new JArray();
            Int32 totalProperty = 0;
            try {
                // A missing node lists the root itself.
                String node = this.Request["node"] ?? "/";
                String listPath = this.Server.MapPath(this.root + node);
                if (!this.IsInRoot(listPath)) {
                    throw new ArgumentException("错误的提交数据。");
                }
                DirectoryInfo folder = new DirectoryInfo(listPath);
                // Only direct child folders are listed and files are skipped. Node "/a/" with
                // subfolder "b" yields id "/a/b/" and parentId "/a/".
                foreach (DirectoryInfo subFolder in folder.GetDirectories()) {
                    data.Add(new JObject {
                        new JProperty("id",node + subFolder.Name + "/"),
                        new JProperty("text",subFolder.Name),
                        new JProperty("parentId",node)
                    });
                    totalProperty++;
                }
                success = true;
            } catch (Exception ex) {
                msg = ex.Message;
            }

            // totalProperty always equals the number of entries in data.
            return MyFunction.WriteJObjectResult(success, totalProperty, msg, data);
        }

        /// <summary>
        /// 新建目录。
        /// </summary>
        public JObject Add() {
            Boolean success = false;
            String msg = "";
            JArray convertData = null;
            try {
                String postData = this.Request["data"] ?? "";
                if (String.IsNullOrEmpty(postData)) {
                    msg = "错误的提交数据。";
                } else {
                    // Only the first element is acted on. If it is not a JSON object, the cast
                    // throws and the message is returned.
                    convertData = JArray.Parse(postData);
                    if (convertData.Count > 0) {
                        JObject jObject = (JObject)convertData[0];
                        String parentId = (String)jObject["parentId"];
                        String text = (String)jObject["text"];
                        String folderPath = this.Server.MapPath(this.root + parentId);
                        // The check runs on the same concatenated path that is later created, so a
                        // name containing ".." is judged after normalisation.
                        if (!this.IsInRoot(folderPath + text)) {
                            msg = "错误的提交数据。";
                        } else if (Directory.Exists(folderPath + text)) {
                            msg = "目录已经存在";
                        } else {
                            Directory.CreateDirectory(folderPath + text);
                            // The new id is written into the posted object, so the response
                            // returns it to the client.
                            jObject["id"] = parentId + text + "/";
                            success = true;
                        }
                    } else {
                        msg = "错误的提交数据。";
                    }
                }
            } catch (Exception ex) {
                msg = ex.Message;
            }

            // convertData stays null when no data was posted.
            return MyFunction.WriteJObjectResult(success, 0, msg, convertData);
        }

        /// <summary>
        /// 删除目录。
        /// </summary>
        public JObject Delete() {
            Boolean success = false;
            String msg = "";
            JArray convertData = null;
            try {
                String postData = this.Request["data"] ?? "";
                if (String.IsNullOrEmpty(postData)) {
                    msg = "错误的提交数据。";
                } else {
                    convertData = JArray.Parse(postData);
                    if (convertData.Count > 0) {
                        JObject jObject = (JObject)convertData[0];
                        String parentId = (String)jObject["parentId"];
                        String text = (String)jObject["text"];
                        String folderPath = this.Server.MapPath(this.root + parentId);
                        // The target's parent must lie in the root, so the target lies strictly
                        // below it and the upload root itself is never deleted.
                        if (!this.IsInRoot(Path.Combine(folderPath + text, ".."))) {
                            msg = "错误的提交数据。";
                        } else if (Directory.Exists(folderPath + text)) {
                            // The recursive flag removes all files and subfolders along with the
                            // folder.
                            Directory.Delete(folderPath + text, true);
                            success = true;
                        } else {
                            // A folder that is already gone is reported with success false rather
                            // than as an error.
                            msg = "目录已被删除";
                        }
                    } else {
                        msg = "错误的提交数据。";
                    }
                }
            } catch (Exception ex) {
                msg = ex.Message;
            }

            return MyFunction.WriteJObjectResult(success, 0, msg, convertData);
        }
    }
}
