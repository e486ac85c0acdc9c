/*
 * Defines the WPF application class; its constructor adds no setup of its own.
 */
using System.Windows;

namespace PlieUserReport {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        
        public App() {
        }
    }
}
