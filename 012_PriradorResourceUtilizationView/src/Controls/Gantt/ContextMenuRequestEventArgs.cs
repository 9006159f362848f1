/*
 * Carries a request to show a context menu: the ContextMenu, the ContextMenuTarget that owns it
 * and an arbitrary context object, all fixed in the constructor behind private setters. Through
 * CancelEventArgs, a handler can set Cancel, which the raising code can read once the handlers
 * have run.
 */
namespace Prirador.ResourceUtilization.View.Controls.Gantt {
    
    
    internal class ContextMenuRequestEventArgs : System.ComponentModel.CancelEventArgs {
        
        private object context;

        private System.Windows.Controls.ContextMenu menu;

        private ContextMenuTarget owner;

        public ContextMenuRequestEventArgs(System.Windows.Controls.ContextMenu menu, ContextMenuTarget owner, object context) {
            this.Menu = menu;
            this.Owner = owner;
            this.Context = context;
        }

        public object Context {
            get {
                return this.context;
            }
            private set {
                this.context = value;
            }
        }

        public System.Windows.Controls.ContextMenu Menu {
            get {
                return this.menu;
            }
            private set {
                this.menu = value;
            }
        }

        public ContextMenuTarget Owner {
            get {
                return this.owner;
            }
            private set {
                this.owner = value;
            }
        }
    }
}
