using System.Collections.Generic;

namespace Dalvonia
{
    /// <summary>
    /// A command line of "-Key value" pairs and bare "-Flag"s ("--Key" too; not "/Key", which is
    /// a path here). A flag reads "true"; a key that was not given reads null.
    /// </summary>
    public class Arguments
    {
        private readonly Dictionary<string, string> _dicParams = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        public Arguments(string[] args)
        {
            string sKey = null;
            foreach (string sArg in args ?? new string[0])
            {
                if (sArg.Length > 1 && sArg[0] == '-')
                {
                    sKey = sArg.TrimStart('-');
                    _dicParams[sKey] = "true";
                }
                else if (sKey != null)
                {
                    _dicParams[sKey] = sArg;
                    sKey = null;
                }
            }
        }

        public string this[string sKey]
        {
            get
            {
                string sValue;
                return _dicParams.TryGetValue(sKey, out sValue) ? sValue : null;
            }
        }

        public int GetCount()
        {
            return _dicParams.Count;
        }
    }
}
