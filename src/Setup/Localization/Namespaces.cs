/*
 * Four string constants whose values equal their names minus the leading underscore.
 */
namespace Torvonix.Setup.Localization
{
    internal static class Namespaces
    {
        public const string _Caption = "Caption";
        public const string _Button = "Button";
        public const string _Literal = "Literal";
        public const string _Message = "Message";
        
    }
}
