using System.Collections.Generic;

namespace DORLERO
{
    /// <summary>
    /// Splits template text into blocks: "&lt;# code #&gt;" is a Script block, "&lt;#= expression #&gt;"
    /// a Function block, the rest Content. An unclosed "&lt;#" sets the project's ProjErr.
    /// </summary>
    public class AGPParser
    {
        public enum AGBlockType { Content, Script, Function }

        private readonly List<KeyValuePair<AGBlockType, string>> blocks = new List<KeyValuePair<AGBlockType, string>>();

        public int Count { get { return blocks.Count; } }

        // 1-based index of the block that BlockType, BlockValue and BlockName read
        public int BlockID { get; set; }

        public AGBlockType BlockType { get { return blocks[BlockID - 1].Key; } }

        public string BlockValue { get { return blocks[BlockID - 1].Value; } }

        // The expression of a Function block
        public string BlockName { get { return blocks[BlockID - 1].Value.Trim(); } }

        public void Parse(string src)
        {
            blocks.Clear();
            int pos = 0;
            while (pos < src.Length)
            {
                int start = src.IndexOf("<#", pos);
                if (start < 0)
                {
                    blocks.Add(new KeyValuePair<AGBlockType, string>(AGBlockType.Content, src.Substring(pos)));
                    break;
                }
                if (start > pos) blocks.Add(new KeyValuePair<AGBlockType, string>(AGBlockType.Content, src.Substring(pos, start - pos)));
                int end = src.IndexOf("#>", start + 2);
                if (end < 0)
                {
                    int line = src.Substring(0, start).Split('\n').Length;
                    AGPVars.PROJ.ProjErr = "Template parse error: '<#' at line " + line + " is not closed.";
                    return;
                }
                bool isFunc = (start + 2 < src.Length && src[start + 2] == '=');
                string code = src.Substring(start + (isFunc ? 3 : 2), end - start - (isFunc ? 3 : 2));
                blocks.Add(new KeyValuePair<AGBlockType, string>(isFunc ? AGBlockType.Function : AGBlockType.Script, code));
                pos = end + 2;
            }
        }
    }
}
