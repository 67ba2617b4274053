/*
 * Part of the MainWindow partial class, adding a parameterless method whose try block holds no
 * statements.
 */
using System;

namespace Scanner
{
    public partial class MainWindow
    {
        private void Process1()
        {
            try
            {
            }
            catch (Exception ex)
            {
                string message = ex.Message;
            }
        }
    }
}
