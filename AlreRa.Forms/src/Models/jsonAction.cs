/*
 * Data holder for one action: a type, a phone number and a token.
 */
namespace AlreRa.Forms.Models
{
    public class jsonAction
    {
        public string type { get; set; }
        
        public string phonenumber { get; set; }
        
        public string token { get; set; }
    }
}
