/*
 * Serializable description of one tab: its id, display name, sort position and the list of
 * WebPartProps it holds. CompareTo orders tabs by ascending Order, so sorting a list of them puts
 * lower numbers first.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.Tabs {
    [Serializable]
    public class TabSettings:IComparable {
        List<WebPartProps> _wpIds;

        public string Id {get;set;}
        public string Name { get; set; }
        public int Order { get; set; }
       

        public List<WebPartProps>WPPS {
            get { return _wpIds; }
            set { _wpIds = value; }
        }

        #region Constructors
        public TabSettings() { }
        public TabSettings(string id, string name) {
            this.Id = id;
            this.Name = name;
        }
        public TabSettings(string id, string name, int order) {
            this.Id = id;
            this.Name = name;
            this.Order = order;
        }
        public TabSettings(string id, string name, int order, List<WebPartProps> wppIds) {
            this.Id = id;
            this.Name = name;
            this.Order = order;
            this.WPPS = wppIds;
        }

        #endregion

        public int CompareTo(object obj) {
            var tS = obj as TabSettings;
            // Subtraction gives a negative result when this tab comes first; for example, Order 2
            // against 5 yields -3. An obj that is not a TabSettings leaves tS null and throws
            // here.
            return Order - tS.Order;
        }
    }
}
