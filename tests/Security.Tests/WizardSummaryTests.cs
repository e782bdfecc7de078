/*
 * Fills a SummaryData twice from the same registration, changing field texts in between. The
 * second fill must replace the first list, showing the current text for Text fields and eight
 * asterisks for Password, Spg and Otp, whatever their values.
 */
using System.IO;
using System.Linq;
using PasswordBankAsm;
using PasswordBankClr;
using Xunit;

namespace Security.Tests
{
    public class WizardSummaryTests
    {
        [Fact]
        public void SummaryShowsTheFieldsAsTheyStandWithNoPasswordInClear()
        {
            string sample = Path.GetTempFileName();
            File.WriteAllText(sample, "type=dialog\nname=Bank\nfield=Text|ExactFill|me\nfield=Password|ExactFill|p1\nfield=Spg|ExactFill|p2\nfield=Otp|ExactFill|p3\n");
            Registration registration = Registration.Load(sample);
            File.Delete(sample);
            var summary = new SummaryData();
            summary.Fill(registration);

            registration.mFields[0].mFieldText = "you";
            registration.mFields[2].mFieldText = "generated";
            summary.Fill(registration);

            Assert.Equal(new[] { "Text: you", "Password: ********", "Spg: ********", "Otp: ********" }, summary.Select(i => i.ToString()).ToArray());
        }
    }
}
