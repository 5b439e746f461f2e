namespace Syvatec.Forms.Extensions
{
    /// <summary>
    /// Marks a type whose properties are held as a string-keyed dictionary.
    /// </summary>
    public interface IPropertyToDictionary
    {
    }
}
