/*
 * Event data that carries a context string, a component, a cached value and a
 * CollectionChangeAction, each replaceable through its setter after construction. Each instance
 * also owns a non-generic Stack that starts empty when the object is created.
 */
namespace ZaltaVex.Licensing.v3 {
    using System;
    using System.ComponentModel;
    using System.Collections;
    
    internal class ContextEventArgs : EventArgs {
        
        private string context;
        
        private object component;
        
        private object cacheValue;
        
        private CollectionChangeAction nextChange;
        
        /// <summary>
        /// Each instance creates its own stack, so two event args never share one, and it holds
        /// untyped objects.
        /// </summary>
        private Stack contextStack = new Stack();
        
        /// <summary>
        /// Leaves CacheValue null and NextChange at 0, which is none of the named Add, Remove or
        /// Refresh values.
        /// </summary>
        public ContextEventArgs(string context, object component) {
            this.context = context;
            this.component = component;
        }
        
        public ContextEventArgs(string context, object component, object cacheValue, CollectionChangeAction nextChange) {
            this.context = context;
            this.component = component;
            this.cacheValue = cacheValue;
            this.nextChange = nextChange;
        }
        
        public string Context {
            get {
                return this.context;
            }
            set {
                this.context = value;
            }
        }
        
        public object Component {
            get {
                return this.component;
            }
            set {
                this.component = value;
            }
        }
        
        public object CacheValue {
            get {
                return this.cacheValue;
            }
            set {
                this.cacheValue = value;
            }
        }
        
        public CollectionChangeAction NextChange {
            get {
                return this.nextChange;
            }
            set {
                this.nextChange = value;
            }
        }
        
        /// <summary>
        /// Getter only, so callers cannot replace the stack but can still push and pop its
        /// contents.
        /// </summary>
        public Stack ContextStack {
            get {
                return this.contextStack;
            }
        }
    }
}
