/*
 * Holds the serializable descriptions of filter conditions (an element, its kind, its
 * custom-control settings and its drop-down choices) and a static entry point that loads filter
 * expression providers from the configuration section. FilterExpression builds its provider
 * collection lazily, under a double-checked lock, on the first read of Provider or Providers. It
 * also picks the default provider named by the section. The condition classes are marked
 * Serializable so that instances can sit in ASP.NET ViewState, where the conditional handler keeps
 * its ConditionElement between postbacks.
 */
using System;
using System.Collections.ObjectModel;
using Prirador.SharePoint.FilterExpression.Configuration;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Represents an element in the list of conditions
    /// </summary>
    [Serializable]
    public class ConditionElement
    {
        public ConditionElement()
        {
        }

        public ConditionElement(ConditionElementType type, string key)
        {
            Type = type;
            Key = key;
        }

        public ConditionElement(ConditionElementType type, string key, string name, string description)
        {
            Type = type;
            Key = key;
            Name = name;
            Description = description;
        }

        /// <summary>
        /// The items collection is kept as the same object, so later changes to it also show up in
        /// the lists the handler binds from Items.
        /// </summary>
        public ConditionElement(ConditionElementType type, string key, string name, string description, ConditionSelectItemCollection items)
        {
            Type = type;
            Key = key;
            Name = name;
            Description = description;
            Items = items;
        }

        private string _key;
        private string _name;
        private string _description;
        /// <summary>
        /// The handler switches on this value to choose what it builds. Integer and Text get a text
        /// box, SingleSelect gets a drop-down, MultiSelect gets a list box, and Custom gets a
        /// loaded control.
        /// </summary>
        private ConditionElementType _type;

        //Custom control
        private string _customControlPath;
        /// <summary>
        /// Used only when Type is Custom. It must be in 'type,assembly' form, for example
        /// 'My.Ns.Picker, MyAssembly', which the handler splits, loads by reflection and
        /// instantiates.
        /// </summary>
        private string _customControlType;

        //Collection items for SingleSelect
        private ConditionSelectItemCollection _items;

        public string Key 
        {
            get { return _key; }
            set { _key = value; }
        }

        public string Name 
        {
            get{ return _name;}
            set{ _name = value;}
        }

        public string Description 
        {
            get { return _description; }
            set { _description = value; }
        }

        public ConditionElementType Type 
        {
            get { return _type; }
            set { _type = value; }
        }

        public string CustomControlPath
        {
            get { return _customControlPath; }
            set { _customControlPath = value; }
        }

        public string CustomControlType
        {
            get { return _customControlType; }
            set { _customControlType = value; }
        }


        /// <summary>
        /// Data source for the SingleSelect and MultiSelect lists: each item's Name becomes the
        /// shown text and its Key the value stored as the condition's Value.
        /// </summary>
        public ConditionSelectItemCollection Items
        {
            get { return _items; }
            set { _items = value; }
        }

    }

    /// <summary>
    /// Represents a collection of ConditionElement objects.
    /// </summary>
    [Serializable]
    public class ConditionElementCollection : Collection<ConditionElement>
    {
    }

    /// <summary>
    /// Represents an item used in a SingleSelect drop down for a ConditionElement
    /// </summary>
    [Serializable]
    public class ConditionSelectItem 
    {
        public ConditionSelectItem()
        {
        }

        /// <summary>
        /// Key is the value that ends up in the condition's Value when this item is picked; Name is
        /// what the user sees in the list and the label.
        /// </summary>
        public ConditionSelectItem(string key, string name, string description)
        {
            Key = key;
            Name = name;
            Description = description;
        }

        private string _key;
        private string _name;
        private string _description;

        public string Key 
        {
            get { return _key; }
            set { _key = value; }
        }

        public string Name 
        {
            get{ return _name;}
            set{ _name = value;}
        }

        public string Description 
        {
            get { return _description; }
            set { _description = value; }
        }

    }

    /// <summary>
    /// Represents a collection of ConditionSelectItem objects.
    /// </summary>
    [Serializable]
    public class ConditionSelectItemCollection : Collection<ConditionSelectItem>
    {
    }



    /// <summary>
    /// Static
    /// </summary>
    public static class FilterExpression
    {
        /// <summary>
        /// Leaves the collection unset, so Initialize loads it from configuration on first use.
        /// </summary>
        static FilterExpression()
        {
            _providers = null;
        }

        /// <summary>
        /// Default provider 
        /// </summary>
        private static FilterExpressionProvider _provider;

        /// <summary>
        /// May return null: if the section is missing or names no default provider, Initialize
        /// leaves _provider unset. After the first load, Initialize does nothing, so later reads
        /// return null too unless the setter is used.
        /// </summary>
        public static FilterExpressionProvider Provider 
        {
            get 
            {
                if (_provider == null)
                {
                    Initialize();
                }               
                return _provider; 
            }
            // A value set here before Providers is first read can be replaced, because the first
            // Initialize assigns _provider from the configured default when the section names one.
            set { _provider = value; }
        }

        /// <summary>
        /// Double-checked locking: the unlocked null test keeps later calls cheap, and the second
        /// test inside the lock stops two threads that both saw null from loading the section
        /// twice.
        /// </summary>
        private static void Initialize()
        {
            if (_providers == null)
            {
                lock (typeof(FilterExpression))
                {
                    if (_providers == null)
                    {
                        FilterExpressionSection section = FilterExpressionSection.GetSection();
                        FilterExpressionProviderCollection providers = new FilterExpressionProviderCollection();

                        // With no section, the result is an empty provider collection and no
                        // default provider, not an exception.
                        if (section != null)
                        {
                            foreach (FilterExpressionProvider provider in section.Providers)
                            {
                                providers.Add(provider);
                            }

                            if (!string.IsNullOrEmpty(section.DefaultProvider))
                            {
                                _provider = providers[section.DefaultProvider];
                            }   
                        }
                        // Published only after it is filled and the default is chosen, so a thread
                        // that passes the outer null check never sees a half-built collection.
                        _providers = providers;
                    }
                }
            }
        }

        private static FilterExpressionProviderCollection _providers;

        /// <summary>
        /// Calls Initialize on every read; after the first load this is just one null comparison.
        /// </summary>
        public static FilterExpressionProviderCollection Providers
        {
            get
            {
                Initialize();
                return _providers;
            }
        }
    }

}
