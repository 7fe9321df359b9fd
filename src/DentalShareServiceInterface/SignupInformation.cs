/*
 * Serializable form of plain text fields with public setters and no checks, passed to
 * SignupNewUser of the file transfer contract.
 */
using System;
using System.Runtime.Serialization;

namespace DentalShareServiceInterface
{
    /// <summary>
    /// The form of a new user's signup at the portal.
    /// </summary>
    [DataContract]
    public class SignupInformation
    {
        [DataMember] public String Group { get; set; }
        [DataMember] public String Login { get; set; }
        /// <summary>
        /// The password is a plain data member, so it is serialized as given.
        /// </summary>
        [DataMember] public String Password { get; set; }
        [DataMember] public String Name { get; set; }
        [DataMember] public String DongleID { get; set; }
        [DataMember] public String URL { get; set; }
        [DataMember] public String ImageURL { get; set; }
        [DataMember] public String Email { get; set; }
        [DataMember] public String Description { get; set; }
    }
}
