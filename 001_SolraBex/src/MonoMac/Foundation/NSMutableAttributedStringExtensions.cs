/*
 * Extensions that apply attributes across the whole of a mutable attributed string, from 0 to
 * Length, and return the same string so calls can be chained. BeginEditing and EndEditing sit in
 * try/finally, so they stay balanced even if the add throws. On an empty string the range has
 * length zero and nothing is applied.
 */
using MonoMac.AppKit;

namespace MonoMac.Foundation
{
    public static class NSMutableAttributedStringExtensions
    {
        public static NSMutableAttributedString AddAttributes(this NSMutableAttributedString value, NSStringAttributes attributes)
        {
            value.BeginEditing();
            try
            {
                // The range is computed from Length at call time, so the attributes cover exactly
                // the text present now and not any text appended later.
                value.AddAttributes(attributes.Dictionary, new NSRange(0, value.Length));
            }
            finally
            {
                value.EndEditing();
            }
            return value;
        }

        public static NSMutableAttributedString AddAttribute(this NSMutableAttributedString str, NSString attributeName, NSObject value)
        {
            str.BeginEditing();
            try
            {
                // This adds one named attribute across the full length of the string, inside the
                // same guarded edit block.
                str.AddAttribute(attributeName, value, new NSRange(0, str.Length));
            }
            finally
            {
                str.EndEditing();
            }

            return str;
        }
    }
}
