/*
 * Declares the delegate type for handlers taking a sender and InterprocEventArgs.
 */
namespace NimbusCommon
{
    public delegate void InterprocEventHandler(object sender, InterprocEventArgs e);
}
