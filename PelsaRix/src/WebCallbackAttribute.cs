/*
 * Declares three marker attributes with no data and no usage restrictions; they only tag the code
 * they are applied to.
 */
using System;

namespace PelsaRix
{
    public class WebCallbackAttribute : Attribute
    {
        public WebCallbackAttribute()
        { }
    }

    public class WebEventAttribute : Attribute
    {
        public WebEventAttribute()
        { }
    }

    public class HasWebCallbacksAttribute : Attribute
    {
        public HasWebCallbacksAttribute()
        { }
    }
}
