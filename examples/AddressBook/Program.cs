/*
 * Signs in to an address book web service with command-line credentials, then creates, renames and
 * deletes one contact in the given domain, printing a status line after each step.
 */
using System;
using System.Net;
using CSVImport.ManageAddressBookService;

namespace AddressBookExample
{
    /// <summary>
    /// Signs in to the domain's address book, then creates a contact, changes it, tests the connection and deletes it.
    /// Usage: AddressBook.exe SERVICE_URL ADMIN PASSWORD DOMAIN
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            ManageAddressBook book = new ManageAddressBook { Url = args[0] };
            // The login template's placeholders are filled from args[1] (admin name) and args[2]
            // (password).
            string loginData = book.GetLoginDataTemplate().Replace("%NAME%", args[1]).Replace("%PASSWORD%", args[2]);
            // The raw response body of this POST is taken whole as the ticket.
            string ticket = new WebClient().UploadString(book.GetLoginUrl(args[1]), loginData);
            Console.WriteLine("Ticket verified: " + book.VerifyAuthData(ticket));
            // Set once here, so the contact calls below send the ticket.
            book.DomainAuthHeaderValue = new DomainAuthHeader { DomainAuthType = DomainAuthType.PassportTicket, DomainAuthData = ticket };

            string contact = "parent@home.example";
            // The domain comes from args[3]; the address then identifies the contact in the next
            // calls.
            book.CreateContact(args[3], contact, new[] { new Property { Name = "FirstName", Value = "Maria" } });
            Console.WriteLine("Created " + contact);
            book.SetContactProperties(args[3], contact, new[] { new Property { Name = "LastName", Value = "Ivanova" } });
            Console.WriteLine("Changed " + contact + "; " + book.TestConnection(args[1]));
            book.DeleteContact(args[3], contact);
            Console.WriteLine("Deleted " + contact + "; " + book.TestConnection(args[1]));
        }
    }
}
