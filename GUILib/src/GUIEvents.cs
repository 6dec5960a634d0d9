/*
 * Declares the suite navigation callback signature, which takes only SuiteNavEventArgs and returns
 * nothing.
 */
namespace GUILib
{
    public delegate void SuiteNavEvent(SuiteNavEventArgs e);
}
