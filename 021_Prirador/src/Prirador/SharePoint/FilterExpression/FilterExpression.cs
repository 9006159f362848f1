/*
 * Holds serializable descriptions of filter conditions and their selectable options, plus a static
 * registry that builds filter-expression providers from a configuration section. The first read of
 * Providers, or a read of Provider while it is null, loads the section once under a lock. Loading
 * creates one provider per configured entry and selects the default provider by name. Provider can
 * also be replaced through its setter. Once loading has finished, a null Provider no longer causes
 * configuration to be read again.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Web.Configuration;
using Prirador.SharePoint.FilterExpression.Configuration;

namespace Prirador.SharePoint.FilterExpression
{
    /// <summary>
    /// Describes one kind of condition. Type decides which editor
    /// FilterExpressionConditionalHandler renders. Items supplies the options of the select lists,
    /// bound by Name for the text and Key for the value. CustomControlPath and CustomControlType
    /// name the control used for the Custom type. The class is serializable because the handler
    /// keeps it in ViewState.
    /// </summary>
    [Serializable]
    public class ConditionElement
    {
        string _key;
        string _name;
        string _description;
        ConditionElementType _type;
        string _customControlPath;
        string _customControlType;
        ConditionSelectItemCollection _items;
        public ConditionElement() { }
        public ConditionElement(ConditionElementType type, string key) { Type = type; Key = key; }
        public ConditionElement(ConditionElementType type, string key, string name, string description) { Type = type; Key = key; Name = name; Description = description; }
        public ConditionElement(ConditionElementType type, string key, string name, string description, ConditionSelectItemCollection items)
        {
            Type = type;
            Key = key;
            Name = name;
            Description = description;
            Items = items;
        }
        public string Key { get { return this._key; } set { this._key = value; } }
        public string Name { get { return this._name; } set { this._name = value; } }
        public string Description { get { return this._description; } set { this._description = value; } }
        public ConditionElementType Type { get { return this._type; } set { this._type = value; } }
        public string CustomControlPath { get { return this._customControlPath; } set { this._customControlPath = value; } }
        public string CustomControlType { get { return _customControlType; } set { _customControlType = value; } }
        public ConditionSelectItemCollection Items { get { return _items; } set { _items = value; } }
    }
    [Serializable]
    public class ConditionElementCollection : Collection<ConditionElement>
    {
        public ConditionElementCollection() { }
    }

    /// <summary>
    /// One option of a select condition. When the handler binds it, Key becomes the list item's
    /// value and Name becomes its visible text.
    /// </summary>
    [Serializable]
    public class ConditionSelectItem
    {
        string _key;
        string _name;
        string _description;
        public ConditionSelectItem() { }
        public ConditionSelectItem(string key, string name, string description) { Key = key; Name = name; Description = description; }
        public string Key { get { return this._key; } set { this._key = value; } }
        public string Name { get { return this._name; } set { this._name = value; } }
        public string Description { get { return this._description; } set { this._description = value; } }
    }
    [Serializable]
    public class ConditionSelectItemCollection : Collection<ConditionSelectItem>
    {
        public ConditionSelectItemCollection() { }
    }

    public static class FilterExpression
    {
        static FilterExpressionProvider _provider;
        static FilterExpressionProviderCollection _providers;
        /// <summary>
        /// The field is volatile so that the unlocked first test sees a true written by another
        /// thread inside the lock. It is written after _providers, so a reader that sees true also
        /// sees the loaded collection.
        /// </summary>
        static volatile bool _loaded;

        /// <summary>
        /// Gives _providers a non-null value before the first load replaces it.
        /// </summary>
        static FilterExpression()
        {
            _providers = new FilterExpressionProviderCollection();
        }

        public static FilterExpressionProvider Provider
        {
            get
            {
                // Once the configuration has been loaded, LoadConfigurationOptions returns at
                // once here and _provider keeps whatever was assigned through the setter.
                if (_provider == null)
                    LoadConfigurationOptions();
                return _provider;
            }
            set
            {
                _provider = value;
            }
        }

        public static FilterExpressionProviderCollection Providers
        {
            get
            {
                // Every read goes through the load check. After the first load this is only the
                // flag test.
                LoadConfigurationOptions();
                return _providers;
            }
        }

        static void LoadConfigurationOptions()
        {
            if (!_loaded)
            {
                // This is double-checked locking. The second test of the flag stops a thread that
                // waited on the lock from loading the section a second time.
                lock (typeof(FilterExpression))
                {
                    if (!_loaded)
                    {
                        FilterExpressionSection section = FilterExpressionSection.GetSection();

                        // The providers are gathered in a local collection, and _providers is
                        // replaced only after every entry has been created.
                        FilterExpressionProviderCollection configProviders = new FilterExpressionProviderCollection();

                        // With no section, the registry ends up empty and _provider keeps its
                        // current value. The flag is still set, so the section is not read again.
                        if (section != null)
                        {
                            foreach (ProviderSettings settings in section.Providers)
                            {
                                configProviders.Add((FilterExpressionProvider)ProvidersHelper.InstantiateProvider(settings, typeof(FilterExpressionProvider)));
                            }

                            // An empty DefaultProvider leaves _provider as it was. Otherwise the
                            // default is looked up by name in the newly built set.
                            if (!String.IsNullOrEmpty(section.DefaultProvider))
                                _provider = configProviders[section.DefaultProvider];
                        }

                        _providers = configProviders;
                        // The flag is set last, after both fields are assigned, so the unlocked
                        // test in other threads only succeeds once the state is complete.
                        _loaded = true;
                    }
                }
            }
        }
    }
}
