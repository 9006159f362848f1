/*
 * Describes one file found by a provider and holds the shared matching and cache-key helpers that
 * concrete providers use. FileDescriptor records the provider's name, module, base name, path and
 * an optional content stream. FileProvider is an abstract provider base whose GetFiles concrete
 * subclasses implement. ValidateFileName matches a dot-split base name against selectors using the
 * wildcard constants on FileResolver. BuildCacheKey flattens key elements and selectors into one
 * bracketed string, so identical queries produce identical keys.
 */
using System;
using System.Text;
using System.Configuration.Provider;
using System.IO;

namespace Prirador.BusinessFoundation
{
    public class FileDescriptor
    {
        private string _providerName;
        private string _moduleName;
        private string _fileNameWithoutExtension;
        private string _filePath;
        /// <summary>
        /// Content starts out null, and nothing in this class opens or disposes the stream, so
        /// whoever assigns it decides how long it lives.
        /// </summary>
        Stream _content = null;

        /// <summary>
        /// Only the provider's Name is copied and no reference to the provider is kept; because
        /// ProviderName has no setter, it stays fixed for the descriptor's lifetime.
        /// </summary>
        public FileDescriptor (FileProvider provider)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");
            _providerName = provider.Name;
        }

        public string ProviderName 
        {
            get { return _providerName; }
        }
        public string ModuleName
        {
            get { return _moduleName; }
            set { _moduleName = value; }
        }

        public string FileNameWithoutExtension
        {
            get { return _fileNameWithoutExtension; }
            set { _fileNameWithoutExtension = value; }
        }

        public string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        public Stream Content
        {
            get { return _content; }
            set { _content = value; }
        }
    }

    public abstract class FileProvider: ProviderBase
    {
        #region Private Constants

        private const string FilterSeparatorLeft = "<";
        private const string FilterSeparatorRight = ">";
        private const string SubgroupSeparatorLeft = "[";
        private const string SubgroupSeparatorRight = "]";
        #endregion

        
        public abstract FileDescriptor[] GetFiles(string structureName, string searchPattern, Selector[] selectors);

        /// <summary>
        /// Returns true as soon as any selector matches. Parts are compared by position, but only
        /// over the shorter of the name parts and the selector items, so extra parts on either side
        /// are ignored. Example: "list.ed@" against Selector("list","edit","x") compares two
        /// positions; "list" equals "list", and "edit" starts with "ed", so the result is true.
        /// </summary>
        public static bool ValidateFileName(string fileNameWithoutExtension, Selector[] selectors)
        {
            bool res = false;
            // With no selectors there is no filter and every name passes; in that case the name is
            // never split, so a null name is accepted.
            if (selectors == null || selectors.Length == 0)
            {
                res = true;
            }
            else
            {
                // Once selectors are present the name is split on '.', so a null name throws here.
                string[] nameParts = fileNameWithoutExtension.Split(FileResolver.NamePartSplitter);
                for (int i = 0; i < selectors.Length && !res; i++)
                {
                    Selector selector = selectors[i];
                    bool match = true;
                    // A selector with no items gives a length of zero, leaves match true, and so
                    // accepts every name.
                    int length = Math.Min(nameParts.Length, selector.Items.Count);
                    for (int itemIndex = 0; itemIndex < length && match; itemIndex++)
                    {
                        string namePart = nameParts[itemIndex];
                        string selectorItem = selector.Items[itemIndex];
                        // A part or item that is exactly "@" matches any value at that position;
                        // all comparisons ignore case.
                        if ((namePart != FileResolver.NameAny) && (selectorItem != FileResolver.NameAny))
                        {
                            // Check wild card symbol:ending at the end of namePart, meaning starts with
                            if (namePart.Length > 0 && namePart[namePart.Length - 1] == FileResolver.NamePartAny)
                            {
                                // The trailing '@' is dropped and the rest of the part is used as
                                // a prefix, so "ed@" matches "edit" and "EDX".
                                if (!selectorItem.StartsWith(namePart.Substring(0, namePart.Length - 1), StringComparison.OrdinalIgnoreCase))
                                { match = false; break; }
                            }
                            else if (String.Compare(namePart, selectorItem, StringComparison.OrdinalIgnoreCase) != 0)
                            { match = false; break; }
                        }
                    }
                    // Setting res ends the outer loop through the !res condition, so later
                    // selectors are not tested.
                    if (match)
                        res = true;
                }
            }
            return res;
        }

        /// <summary>
        /// Creates string in format for searching in cache
        /// </summary>
        /// <param name="selectors">Set of selectors</param>
        /// <param name="keyElements">Key elements</param>
        /// <returns>Representation of input parameters as string</returns>
        public static string BuildCacheKey(Selector[] selectors, params string[] keyElements)
        {
            // Each key element becomes <element>, each selector becomes "[" followed by <item> for
            // every item and then "]". Example: BuildCacheKey(new[]{ new Selector("a","b") }, "s",
            // "p") gives "<s><p>[<a><b>]". Null selectors and an empty selector array produce the
            // same key.
            StringBuilder res = new StringBuilder();
            foreach (string keyEl in keyElements)
            {
                res.Append(FilterSeparatorLeft);
                res.Append(keyEl);
                res.Append(FilterSeparatorRight);
            }

            if (selectors != null)
            {
                foreach (Selector s in selectors)
                {
                    res.Append(SubgroupSeparatorLeft);
                    foreach (string st in s.Items)
                    {
                        res.Append(FilterSeparatorLeft);
                        res.Append(st);
                        res.Append(FilterSeparatorRight);
                    }
                    res.Append(SubgroupSeparatorRight);
                }
            }

            return res.ToString();
        }
    }
}
