/*
 * Holds one pair made of an object key and a string value.
 */
using TorveLix.Entity.DomainModels;

namespace TorveLix.Core.Infrastructure
{ 
    
    public class SourceKeyVaule 
    {
        public object Key { get; set; }
        public string Value { get; set; }
    }
}
