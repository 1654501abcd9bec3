/*
 * Holds app-wide state: a current organization id, null until something sets it, and a nested
 * UserSession class that compares sessions by the content of their fields. UserSession counts null
 * and empty strings alike when deciding emptiness but not when comparing, so a session with null
 * fields and one with empty fields are both empty yet not equal.
 */
using System;
using SQLite;
using XLabs.Ioc;


namespace PelsaRix
{
    public class ApplicationState
    {
        [Serializable]
        public class UserSession : IEquatable<UserSession>
        {
            public string Email { get; set; }
            public string Token { get; set; }
            public string Name { get; set; }

            public override string ToString()
            {
                if (IsEmpty())
                {
                    return "Empty UserSession";
                }
                else
                {
                    return this.Name + ", " + this.Email + ", " + this.Token;
                }
            }

            public bool Equals(UserSession other)
            {
                if (other == null)
                    return false;

                // Since UserSession does not overload ==, this is a reference check that skips the
                // field comparisons when both sides are the same object.
                if (this == other)
                {
                    return true;
                }

                // A null field matches only a null field; a non-null field uses string.Equals,
                // which is ordinal and case-sensitive.
                bool sameName = Name == null ? Name == other.Name : Name.Equals(other.Name);
                bool sameEmail = Email == null ? Email == other.Email : Email.Equals(other.Email);
                bool sameToken = Token == null ? Token == other.Token : Token.Equals(other.Token);

                return sameName && sameEmail && sameToken;
            }

            public bool IsEmpty()
            {
                return String.IsNullOrEmpty(Email) && String.IsNullOrEmpty(Token) && String.IsNullOrEmpty(Name);
            }

            public bool IsNotEmpty()
            {
                return !IsEmpty();
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as UserSession);
            }

            public override int GetHashCode()
            {
                // Null fields hash as 0, and XOR keeps equal sessions on equal hashes, though
                // swapping values between fields gives the same hash.
                int hashName = Name == null ? 0 : Name.GetHashCode();
                int hashEmail = Email == null ? 0 : Email.GetHashCode();
                int hashToken = Token == null ? 0 : Token.GetHashCode();
                return (hashName ^ hashEmail ^ hashToken);
            }
        }

        public ApplicationState()
        {
            CurrentOrganizationId = null;
        }

        public string CurrentOrganizationId { get; set; }
    }
}
