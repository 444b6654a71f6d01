/*
 * Merges a server JSON manifest into a client status JSON and returns the result as indented text.
 * modifyJson reads both files and visits each top-level server component that also exists under
 * the client's sync.status. It merges that component's server filelist into the client filelist
 * and deletelist through the private helpers, then applies the server deletelist. For framework it
 * copies only the version. The file on disk is not rewritten, and any unhandled failure produces
 * an empty string.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace hydraDeploy
{
    class updateJsonFile
    {
        /// <summary>
        /// Merges one server entry into the client lists. It first drops the entry's readableid
        /// from the client deletelist. It then either overwrites checksum and size on the first
        /// client entry with the same readableid, keeping that entry's other fields, or appends the
        /// server entry. Exceptions are only logged, so a failure can leave the lists partly
        /// changed.
        /// </summary>
        private void updateFilelist(JArray array, JArray deletelist, JObject obj)
        {
            try
           {
            // clear the deletelist
            if (deletelist.Count != 0)
            {
                for (int i = 0; i < deletelist.Count; i++ )
                {
                    // JValue equality compares values, so a plain string id in the deletelist
                    // matches the entry's readableid token.
                    if (deletelist[i].Equals(obj["readableid"]))
                    {
                        deletelist.RemoveAt(i);
                    }
                }
            }
               
            foreach(JObject iobj in array)
            {
                    if (iobj["readableid"].Equals(obj["readableid"]))
                    {
                        iobj["checksum"] = obj["checksum"];
                        iobj["size"] = obj["size"];
                        return;
                    }
                }
               array.Add(obj);
           }
           catch (Exception e)
           {
               LogRecord.LogRec("updateFile list exception " + e.ToString());
            }
        }


        /// <summary>
        /// Same merge as updateFilelist, except that the disabled flag is copied along with
        /// checksum and size.
        /// </summary>
        private void updateDLLOrDriverlist(JArray array, JArray deletelist, JObject obj)
        {
            try
            {
            // clear the deletelist
            if (deletelist.Count != 0)
            {
                for (int i = 0; i < deletelist.Count; i++)
                {
                    if (deletelist[i].Equals(obj["readableid"]))
                    {
                        deletelist.RemoveAt(i);
                    }
                }
            }

            foreach (JObject iobj in array)
            {
                    if (iobj["readableid"].Equals(obj["readableid"]))
                    {
                        iobj["checksum"] = obj["checksum"];
                        iobj["disabled"] = obj["disabled"];
                        iobj["size"] = obj["size"];
                        return;
                    }
                }
                array.Add(obj);
            }
            catch (Exception e)
            {
                LogRecord.LogRec("updateDLLOrDriver list exception " + e.ToString());
            }
        }
        /// <summary>
        /// Adds strItem to the client deletelist unless it is already there, then removes filelist
        /// entries whose readableid equals it. A null deletelist returns at once and leaves the
        /// filelist untouched.
        /// </summary>
        private void updateDeletelist(JArray array, JArray filelist, String strItem)
        {
            try
            {
                if (array == null)
                    return;
                bool existEntity = false;
                // Each element is cast to string, so a non-string token throws, and the catch
                // below logs it.
                foreach (string item in array)
                {
                    if (strItem.Equals(item))
                    {
                        existEntity = true;
                        break;
                    }
                }
                if (!existEntity)
                    array.Add(strItem);
                for (int i = 0; i < filelist.Count; i++)
                {
                    if (strItem.Equals((string)filelist[i]["readableid"]))
                    {
                        filelist.RemoveAt(i);
                    }
                }
            }
            catch (Exception e)
            {
                LogRecord.LogRec("updateDelete list exception " + e.ToString());
            }
        
        }
        /// <summary>
        /// Reads the whole file as UTF-8. The cast throws when the top-level JSON value is not an
        /// object.
        /// </summary>
        public JObject readJSON(string path)
        {
            string JSONString = File.ReadAllText(path, Encoding.UTF8);
            return (JObject)JsonConvert.DeserializeObject(JSONString);
        }
        /// <summary>
        /// Exceptions outside the helpers make the method return an empty string. Examples are a
        /// client file without sync.status, or a server entry lacking size or disabled.
        /// </summary>
        public string modifyJson(string serverJson, string clientJson)
        {
            string strcontent = String.Empty;
            try
            {
                JObject clientResult = readJSON(clientJson);
                JObject clientstatus = clientResult["sync"]["status"] as JObject;
                JObject serverResult = readJSON(serverJson);
                foreach (JProperty item in serverResult.Children())
                {
                    //check if the object have filelist and deletelist
                    JObject clientobj = (JObject)clientstatus[item.Name];
                    // Server components with no matching client status entry are skipped entirely.
                    if (clientobj == null)
                        continue;
                    JArray clientfilelist = (JArray)clientobj["filelist"];
                    JArray clientdeletelist = (JArray)clientobj["deletelist"];
                    JObject sobj = item.Value as JObject;
                    JArray serverlist = sobj["filelist"] as JArray;
                    // For phonedll and driver, each server entry is rebuilt from four fields. For
                    // example, {readableid:a, checksum:x, size:3, disabled:false} updates client
                    // entry a or is appended. Other non-framework components take the same path
                    // without disabled.
                    if (item.Name.Equals("phonedll") || item.Name.Equals("driver"))
                    {
                        foreach (JObject sitem in serverlist)
                        {
                            JObject serverobj = new JObject();
                            serverobj.Add(new JProperty("readableid", (string)sitem["readableid"]));
                            serverobj.Add(new JProperty("checksum", (string)sitem["checksum"]));
                            serverobj.Add(new JProperty("size", (int)sitem["size"]));
                            serverobj.Add(new JProperty("disabled", (bool)sitem["disabled"]));
                            //fill in it to the client filelist and deletelist
                            updateDLLOrDriverlist(clientfilelist, clientdeletelist, serverobj);
                        }
                    }
                    else
                    {
                        // Framework never touches the filelist. Only its deletelist and version
                        // are applied below.
                        if (!item.Name.Equals("framework"))
                        {
                            foreach (JObject sitem in serverlist)
                            {
                                JObject serverobj = new JObject();
                                serverobj.Add(new JProperty("readableid", (string)sitem["readableid"]));
                                serverobj.Add(new JProperty("checksum", (string)sitem["checksum"]));
                                serverobj.Add(new JProperty("size", (int)sitem["size"]));
                                //fill in it to the client filelist and deletelist
                                updateFilelist(clientfilelist, clientdeletelist, serverobj);
                            }
                        }
                    }


                    //delete list fill in 
                    JArray serverdeletelist = sobj["deletelist"] as JArray;
                    // item delete list fill in
                    if (serverdeletelist != null && serverdeletelist.Count != 0)
                    {
                        // This runs after the filelist merge, so an id listed in both server lists
                        // ends up in the client deletelist and out of the client filelist.
                        foreach (string sitem in serverdeletelist)
                        {
                            updateDeletelist(clientdeletelist, clientfilelist, sitem);
                        }
                    }

                    //if item is framework update the framework version
                    if (item.Name.Equals("framework"))
                    {
                        // The client framework version is replaced only when the server supplies a
                        // non-empty one.
                        if (!string.IsNullOrEmpty((string)sobj["version"]))
                        {
                            (clientResult["sync"]["status"][item.Name] as JObject)["version"] = sobj["version"];
                        }
                    }

                }
                // write to clientjson and return the string
                strcontent = JsonConvert.SerializeObject(clientResult, Formatting.Indented);
            }
            catch (Exception e)
            {
                strcontent = String.Empty;
                LogRecord.LogRec("exception happen modifyJson " + e.ToString());
            }
            return strcontent;

        }
    }
}
