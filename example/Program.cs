using System;
using SendDailyFQData;

// Plays the part of the FlexiQuote desktop program, which is not here: creates FlexiQuoteService and calls Send
// with this program's arguments: company name, expiry date (dd/mm/yyyy), FlexiQuote version, has accounting (true/false).
class Program
{
    static void Main(string[] args)
    {
        Console.WriteLine(new FlexiQuoteService().Send(args[0], args[1], args[2], bool.Parse(args[3])));
    }
}
