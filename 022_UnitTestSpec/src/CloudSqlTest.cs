using CloudSql;
using NUnit.Framework;
using System;
using System.Data;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace UnitTestSpec
{
    /// <summary>
    /// CloudSql against the cloud stand-in (stubs/cloud, started by .ci/run; CLOUDSQL_CONNECTION
    /// points at it), sending the statements the way the client and server send them.
    /// </summary>
    class CloudSqlTest
    {
        static readonly byte[] DeviceID = RandomBytes(32);

        static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return bytes;
        }

        static byte[] Sha512(byte[] data)
        {
            using (var sha = SHA512.Create())
                return sha.ComputeHash(data);
        }

        static CloudSqlParameter In(string name, CloudSqlDbType type, int size, object value) => new CloudSqlParameter(name, type, size) { Value = value };
        static CloudSqlParameter Out(string name, CloudSqlDbType type, int size) => new CloudSqlParameter(name, type, size) { Direction = ParameterDirection.Output, Value = 0 };

        /// <summary>
        /// Creates a site as 023 CreateSiteAsync does; returns its name, site key and weak key.
        /// </summary>
        static async Task<Tuple<string, byte[], byte[]>> AddSiteAsync(CloudSqlParameter success)
        {
            string site = "t" + BitConverter.ToString(RandomBytes(6)).Replace("-", "");
            byte[] hashKey = Sha512(RandomBytes(32)), weakHashKey = Sha512(RandomBytes(32));
            await CloudSqlMisc.OpenNonQueryAsync("AddSite2", null, In("@DeviceID", CloudSqlDbType.VarBinary, 256, DeviceID), In("@Username", CloudSqlDbType.VarChar, 20, site),
                In("@HashKey", CloudSqlDbType.Binary, 64, hashKey), In("@WeakHashKey", CloudSqlDbType.Binary, 64, weakHashKey), In("@PasswordKey", CloudSqlDbType.Binary, 64, RandomBytes(48)),
                In("@RSAKey", CloudSqlDbType.VarBinary, 512, RandomBytes(256)), In("@Details", CloudSqlDbType.VarBinary, 464, RandomBytes(80)), success);
            return Tuple.Create(site, hashKey, weakHashKey);
        }

        [Test]
        public async Task Call_ReturnsItsOutputParameter_AndTheSiteItMadeChecksItsPassword()
        {
            CloudSqlParameter success = Out("@Success", CloudSqlDbType.Byte, 8);
            var site = await AddSiteAsync(success);
            Assert.AreEqual((sbyte)1, success.Value);

            object Validate(byte[] hashKey) => CloudSqlMisc.OpenScalar("SELECT `ValidateSiteCredentials`(@Username, @HashKey);", null,
                In("@Username", CloudSqlDbType.VarChar, 20, site.Item1), In("@HashKey", CloudSqlDbType.Binary, 64, hashKey));
            Assert.AreEqual((byte)1, Validate(site.Item2));
            Assert.AreEqual((byte)0, Validate(Sha512(site.Item2)));
        }

        [Test]
        public async Task Reader_GivesTheRowsOfAProcedure_ScheduledTestReachesItsDevice()
        {
            var site = await AddSiteAsync(Out("@Success", CloudSqlDbType.Byte, 8));
            // The client device registers (023 RegisterDeviceAsync) and gets its serial number.
            CloudSqlParameter userID = new CloudSqlParameter("@UserID", CloudSqlDbType.Binary, 4) { Direction = ParameterDirection.Output };
            await CloudSqlMisc.OpenNonQueryAsync("RegisterBear", null, In("@DeviceID", CloudSqlDbType.VarBinary, 256, DeviceID), In("@Username", CloudSqlDbType.VarChar, 20, site.Item1),
                In("@HashKey", CloudSqlDbType.Binary, 64, site.Item2), new CloudSqlParameter("@PasswordKey", CloudSqlDbType.Binary, 64) { Direction = ParameterDirection.Output },
                userID, Out("@Success", CloudSqlDbType.Byte, 1));
            string hex = BitConverter.ToString((byte[])userID.Value).Replace("-", "");
            string target = hex.Substring(0, 4).ToLower() + "-" + hex.Substring(4).ToLower();

            // The server schedules an ECG on it (010 ScheduleTest), the client reads its list (023 SynchroniseDataAsync).
            var command = new CloudSqlCommand { Connection = new CloudSqlConnection() };
            CloudSqlParameter success = Out("@Success", CloudSqlDbType.Byte, 8);
            byte[] identityHash = RandomBytes(64);
            command.Parameters.AddRange(new[] { In("@SiteID", CloudSqlDbType.VarChar, 20, site.Item1), In("@HashKey", CloudSqlDbType.Binary, 64, site.Item2),
                In("@EMRID", CloudSqlDbType.VarChar, 25, "E42"), In("@EMRSoftware", CloudSqlDbType.VarChar, 20, "BP"), In("@Details", CloudSqlDbType.VarBinary, 272, RandomBytes(96)),
                In("@IdentityHash", CloudSqlDbType.Binary, 64, identityHash), In("@TestType", CloudSqlDbType.VarChar, 10, "ECG"), In("@TargetMachineID", CloudSqlDbType.VarChar, 10, target),
                success, In("@WeakHashKey", CloudSqlDbType.Binary, 64, site.Item3), In("@DeviceID", CloudSqlDbType.VarBinary, 256, DeviceID) });
            command.CommandText = "CALL `ScheduleTest4`(@SiteID, @HashKey, @EMRID, @EMRSoftware, @Details, @IdentityHash, @TestType, @TargetMachineID, @Success);";
            command.ExecuteNonQuery();
            Assert.AreEqual((sbyte)1, success.Value);

            command.CommandText = "CALL `GetScheduledPatients2`(@SiteID, @WeakHashKey, @DeviceID);";
            CloudSqlDataReader reader = await command.ExecuteReaderAsync();
            Assert.IsTrue(reader.Read());
            Assert.AreEqual("ECG", reader["TestType"]);
            Assert.AreEqual("E42", reader["EMRID"]);
            CollectionAssert.AreEqual(identityHash, (byte[])reader["IdentityHash"]);
            Assert.IsInstanceOf<long>(reader["ID"]);
            Assert.AreEqual(0L, reader["TestPerformedCount"]);
            Assert.AreEqual(DBNull.Value, reader["SchedulingDeviceID"]);
            Assert.IsFalse(reader.Read());
        }

        [Test]
        public void Distill_GivesTheMessageOfAFailedCall()
        {
            var ex = Assert.Throws<CloudSqlException>(() => CloudSqlMisc.OpenNonQuery("NoSuchProcedure", null, In("@SiteID", CloudSqlDbType.VarChar, 20, "x")));
            StringAssert.Contains("NoSuchProcedure does not exist", CloudSqlException.Distill(ex));
            // As the client meets it, inside an AggregateException.
            Assert.AreEqual(ex.Message, CloudSqlException.Distill(new AggregateException(new InvalidOperationException("outer", ex))));
        }
    }
}
