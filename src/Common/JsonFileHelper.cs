using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Ixdalin.CertificateTool.BisConfigurator.Common
{
    /// <summary>
    /// Edits JSON text by walking a key path to one property, then returns the whole document
    /// re-serialized as indented text.
    /// </summary>
    public class JsonFileHelper
    {
        // json string replace value
        public static string ReplaceJson(string jsonString, List<string> jsonChildNames, string replaceValue)
        {
            dynamic jsonObj = JsonConvert.DeserializeObject(jsonString);
            var searchChild = GetLastChild(jsonObj, jsonChildNames, 0);
            searchChild.Value = replaceValue;

            return jsonObj.ToString();
        }

        // json string append value
        public static string AppendJson(string jsonString, List<string> jsonChildNames, string replaceValue, string delimiter)
        {
            dynamic jsonObj = JsonConvert.DeserializeObject(jsonString);
            var searchChild = GetLastChild(jsonObj, jsonChildNames, 0);

            string originValue = searchChild.Value;
            if (string.IsNullOrEmpty(originValue))
            {
                searchChild.Value = replaceValue;
            }
            else if (!(delimiter + originValue + delimiter).ToLower().Contains((delimiter + replaceValue + delimiter).ToLower()))
            {
                // Reached when the value is no whole entry of the list, even if inside a longer one.
                // For "a" with delimiter ";" and new value "b", the result is "a;b".
                searchChild.Value = originValue + delimiter + replaceValue;
            }

            return jsonObj.ToString();
        }

        // find json last child
        private static dynamic GetLastChild(dynamic jsonObj, List<string> jsonChildNames, int index)
        {
            foreach (var item in jsonObj)
            {
                string childName = item.Name;
                // A match only ends the walk on the last path element; an earlier match descends
                // into that property's value with the next index.
                if (childName == jsonChildNames[index] && jsonChildNames.Count - 1 == index)
                {
                    return item;
                }
                else if (childName == jsonChildNames[index])
                {
                    return GetLastChild(item.Value, jsonChildNames, index + 1);
                }
            }

            // No property at this level matches, so callers get null and their Value access on it
            // fails.
            return null;
        }
    }
}
