/*
 * Checks the data helpers against the fixture database. They cover: parameter binding from
 * anonymous and Expando objects, and how Persian text is stored versus read back; paging with a
 * total row count; rollback of a batch in which one statement fails; and how a refused web-service
 * call surfaces. The helpers are used as extension methods on a fresh SqlConnection from
 * Connection.
 */
using System;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using IxteLin.Models.Admin;
using IxteLin.Models.Home;
using IxteLin.Utils;
using Utils;
using Xunit;

namespace IxteLin.Tests
{
    [Collection("site")]
    public class DataAccessTests
    {
        private static SqlConnection Connection() => new SqlConnection(SiteFixture.ConnectionString);

        [Fact]
        public void CommandWritesPersianTextThatQueryReadsBackIntoModel()
        {
            var question = "سوال کیک " + Guid.NewGuid().ToString("N");
            // Parameters bind by property name, so Question fills @Question.
            Connection().ExecuteCommand("insert into Sh_Faq(Question,Answer) VALUES(@Question,@Answer)", new { Question = question, Answer = "یک پاسخ" });

            var faq = Connection().GetTempDataSet<FaqModel>("select * from Sh_Faq where Question=@Question", new { Question = question }).Single();
            Assert.Equal("یک پاسخ", faq.Answer);
            Assert.True(faq.Code > 0);
            dynamic values = new ExpandoObject();
            values.Question = question;
            // Cast to object because an extension method cannot be called with a dynamic argument.
            // The Expando's members bind like an anonymous object's.
            Assert.Equal(faq.Code, Connection().GetSqlResult("select Code from Sh_Faq where Question=@Question", (object)values).ToLong());

            // Plain ADO.NET without the helpers shows the stored form. The helper wrote the
            // Persian ye and kaf as their Arabic letters, but GetTempDataSet returned the Persian
            // ones.
            using (var connection = Connection())
            using (var command = new SqlCommand("select Question from Sh_Faq where Code=" + faq.Code, connection))
            {
                connection.Open();
                Assert.Equal(question.Replace('ی', 'ي').Replace('ک', 'ك'), command.ExecuteScalar());
            }
        }

        [Fact]
        public void PagedQueryGivesOnePageAndTotalRowCount()
        {
            var all = Connection().GetTempDataSet<KalaPartModel>("select * from Fn_Sh_KalaPart(1405)");
            // The assertions expect 2 to be the page number and 3 the page size, so the page
            // starts after the first three rows by Code. Every row carries the unpaged total.
            var page = Connection().GetTempDataSet<KalaPartModel>("select * from Fn_Sh_KalaPart(1405)", 2, "Code;CodePartProperty", "where Code > 0", "*", 3);

            Assert.Equal(3, page.Count);
            Assert.All(page, x => Assert.Equal(all.Count, x.TotalRowCount));
            Assert.Equal(all.OrderBy(x => x.Code).Skip(3).First().Code, page[0].Code);
            Assert.Equal(all.Count, Connection().GetSqlResult("select count(*) from Fn_Sh_KalaPart(1405)").ToLong());
        }

        [Fact]
        public void FailingStatementRollsBackTheWholeTransaction()
        {
            var name = "تراکنش " + Guid.NewGuid().ToString("N");
            // The second statement fails. The zero count afterwards shows that the first
            // statement's insert was undone as well.
            Assert.ThrowsAny<SqlException>(() => Connection().ExecuteCommandWithTran(
                "insert into Sh_Faq(Question,Answer) VALUES(@Name,N'x'); insert into NoSuchTable(a) VALUES(1)", new { Name = name }));

            Assert.Equal(0, Connection().GetSqlResultWithTran("select count(*) from Sh_Faq where Question=@Name", new { Name = name }).ToLong());
        }

        [Fact]
        public void RefusedWebServiceCallArrivesAsStatusAndMessage()
        {
            // The refused call is thrown as a plain Exception whose message is the status code, a
            // colon, and further text.
            var error = Assert.Throws<Exception>(() => AppTools.ExecuteWebApi<bool>("http://127.0.0.1:5080/web/IsEShopAdmin", new { userName = "admin", passWord = "x" }));
            Assert.StartsWith("401:", error.Message);
            Assert.True(error.Message.Length > 4);
        }
    }
}
