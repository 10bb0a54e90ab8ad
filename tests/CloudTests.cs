/*
 * Drives SelneNoApi over HTTP against a Cloud server started for each test. The tests cover login
 * with and without a branch choice, the device list, the poll and report cycle of one job, and a
 * session the server has forgotten. Each test disposes the Cloud and the api in the same using
 * block, so no session or job carries over to another test.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrideTra.Core.Fiscal;
using BrideTra.Core.Link;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrideTra.Tests
{
    /// <summary>SelneNoApi against the SelneNo stand-in server.</summary>
    public class CloudTests
    {
        static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// A wrong password must fail with 401 and AuthLost false, because no session existed to
        /// lose. A user with several branches gets the branch list and no session until a second
        /// call names one, here "merkez".
        /// </summary>
        [Fact]
        public async Task LoginRefusesAWrongPasswordAndAsksForABranchWhenThereAreSeveral()
        {
            using (var cloud = new Cloud())
            using (var api = new SelneNoApi(cloud.Url, "test"))
            {
                var wrong = await Assert.ThrowsAsync<ApiException>(() => api.LoginAsync("t", "kasa1@magaza.example", "yanlis", null, None));
                Assert.Equal(401, wrong.Status);
                Assert.Equal("Kullanıcı adı ya da şifre hatalı.", wrong.Message);
                Assert.False(wrong.AuthLost);

                var choose = await api.LoginAsync("t", "teknik@selneno.example", "teknik1234", null, None);
                Assert.True(choose.RequiresBranchSelection);
                Assert.Equal(new[] { "merkez", "kadikoy" }, choose.Branches.ConvertAll(b => b.Id));
                // The branch prompt on its own must leave neither a session nor the technician
                // flag set.
                Assert.False(api.HasSession);
                Assert.Null(api.Technician);

                var done = await api.LoginAsync("t", "teknik@selneno.example", "teknik1234", "merkez", None);
                Assert.Equal("Merkez Şube", done.BranchName);
                Assert.True(api.HasSession);
                Assert.True(api.Technician);
            }
        }

        /// <summary>
        /// Follows one job from start to end: Drop queues it at the Cloud, PollAsync hands it out
        /// with the register's config, ReportAsync posts the result, and the next poll comes back
        /// empty.
        /// </summary>
        [Fact]
        public async Task DevicesPollAndReportFollowTheJobUntilItsResultArrives()
        {
            using (var cloud = new Cloud())
            using (var api = new SelneNoApi(cloud.Url, "test"))
            {
                await api.LoginAsync("t", "kasa1@magaza.example", "kasa1234", null, None);
                Assert.False(api.Technician);
                var device = Assert.Single(await api.DevicesAsync(None));
                Assert.Equal(Register.Serial, device.Serial);

                cloud.Drop(Jobs.Bread("bulut-1"));
                // Polls identify the register by the serial in this state object.
                var state = new JObject { ["serial"] = Register.Serial };
                var first = await api.PollAsync(state, None);
                Assert.Equal("bulut-1", (string)JObject.Parse(first.JobJson)["jobId"]);
                Assert.Equal(1, (int)first.Config["applicationNo"]);
                Assert.True(first.Allowed);

                await api.ReportAsync(new JobResult { JobId = "bulut-1", Outcome = JobOutcome.Done, FNo = 7 }, Register.Serial, None);
                Assert.Equal(7, (int)JObject.Parse(cloud.Result("bulut-1"))["fNo"]);
                // Once its result is reported, the job is no longer handed out, so JobJson is
                // null.
                Assert.Null((await api.PollAsync(state, None)).JobJson);
            }
        }

        [Fact]
        public async Task ACallAfterTheServerForgotTheSessionIsAuthLost()
        {
            using (var cloud = new Cloud())
            using (var api = new SelneNoApi(cloud.Url, "test"))
            {
                await api.LoginAsync("t", "kasa1@magaza.example", "kasa1234", null, None);
                // Restart makes the Cloud forget the login above. The next call must therefore
                // come back as 401 with AuthLost set, not as an ordinary failure.
                cloud.Restart();
                var lost = await Assert.ThrowsAsync<ApiException>(() => api.DevicesAsync(None));
                Assert.True(lost.AuthLost);
                Assert.Equal(401, lost.Status);
            }
        }
    }
}
