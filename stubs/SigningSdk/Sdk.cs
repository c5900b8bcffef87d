// Stand-in for the signing service maker's SDK, which is not served here. It holds only the
// members that src/AddSendersService.cs calls.
using System;

namespace Silanis.ESL.SDK
{
    public class SenderStatus
    {
        public static readonly SenderStatus ACTIVE = new SenderStatus("ACTIVE");
        public static readonly SenderStatus INVITED = new SenderStatus("INVITED");

        private readonly string name;

        private SenderStatus(string name)
        {
            this.name = name;
        }

        public static explicit operator string(SenderStatus status)
        {
            return status.name;
        }
    }

    public class AccountMember
    {
        public string Email { get; internal set; }
        public string FirstName { get; internal set; }
        public string LastName { get; internal set; }
        public string Company { get; internal set; }
        public string Title { get; internal set; }
        public SenderStatus Status { get; internal set; }
    }

    public class AccountMemberBuilder
    {
        private readonly AccountMember member = new AccountMember();

        public static AccountMemberBuilder NewAccountMember(string email)
        {
            var builder = new AccountMemberBuilder();
            builder.member.Email = email;
            return builder;
        }

        public AccountMemberBuilder WithFirstName(string firstName)
        {
            member.FirstName = firstName;
            return this;
        }

        public AccountMemberBuilder WithLastName(string lastName)
        {
            member.LastName = lastName;
            return this;
        }

        public AccountMemberBuilder WithStatus(SenderStatus status)
        {
            member.Status = status;
            return this;
        }

        public AccountMemberBuilder WithCompany(string company)
        {
            member.Company = company;
            return this;
        }

        public AccountMember Build()
        {
            return member;
        }
    }

    public class EslException : Exception
    {
        public EslException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
