using System.ComponentModel; // ISupportInitialize

namespace Kludges {
    /// <summary>
    /// Adds empty BeginInit and EndInit so that designer code calling ISupportInitialize on this
    /// control compiles and runs.
    /// </summary>
    public class SplitContainer : System.Windows.Forms.SplitContainer, ISupportInitialize {
        public SplitContainer () { 
            // Do nothing 
        }
        public void BeginInit () {
            // Do nothing
        }
        public void EndInit () {
            // Do nothing
        }
    }
}
