/*
 * Integration tests against a live Redis server for the static CsRedisManager, the prefixing
 * RedisManager and the attribute reader CsRedisHelper. Each test builds fresh key names through
 * Key, so runs and tests never share data. Every instance registers TestSettings again first,
 * because the managers read the process-wide configuration. The tests write through one API and
 * read back through another, sometimes through the raw StackExchange.Redis database. This pins
 * down storage format, ordering and key prefixing, not just round trips.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NORNEZA.Infrastructure.Api;
using NORNEZA.Infrastructure.Api.Redis;
using NORNEZA.Infrastructure.Core;
using NORNEZA.Infrastructure.Utility;
using StackExchange.Redis;
using Xunit;

namespace NORNEZA.Infrastructure.Tests
{
    public class RedisTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the configuration is registered again
        /// before every test.
        /// </summary>
        public RedisTests()
        {
            TestSettings.Register();
        }

        /// <summary>
        /// The GUID suffix makes each call unique: Key("queue") yields test, the run id, queue and
        /// 32 hex digits joined by colons. Keys left over from a failed run therefore cannot affect
        /// assertions.
        /// </summary>
        private static string Key(string name) => "test:" + TestSettings.RunId + ":" + name + ":" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Serialized payload; its one property shows up in the stored JSON as "N".
        /// </summary>
        public class Item
        {
            public int N { get; set; }
        }

        [Fact]
        public void CsRedisManagerQueuesHashesAndStrings()
        {
            var queue = Key("queue");
            // Single dequeues are first in, first out: a was pushed first and comes out first.
            Assert.True(CsRedisManager.EnQueen(queue, "a"));
            CsRedisManager.EnQueen(queue, "b");
            CsRedisManager.EnQueen(queue, "c");
            Assert.Equal("a", CsRedisManager.DeQueen(queue));
            // DeQueenAll drains the rest newest first, so the remaining b and c come back as c, b.
            // A second call on the emptied list gives an empty result, not null.
            Assert.Equal(new[] { "c", "b" }, CsRedisManager.DeQueenAll(queue));
            Assert.Empty(CsRedisManager.DeQueenAll(queue));
            var typed = Key("typed");
            Assert.True(CsRedisManager.EnQueen(typed, new Item { N = 1 }));
            CsRedisManager.EnQueen(typed, new Item { N = 2 });
            // Typed values keep the same first-in, first-out order as strings.
            Assert.Equal(1, CsRedisManager.DeQueen<Item>(typed).N);
            Assert.Equal(2, CsRedisManager.DeQueen<Item>(typed).N);

            var hash = Key("hash");
            Assert.True(CsRedisManager.SetHash(hash, "f1", "v1"));
            CsRedisManager.SetHash(hash, "f2", "v2");
            Assert.Equal("v1", CsRedisManager.GetHash(hash, "f1"));
            // Hash field order is not fixed, so the keys are sorted before comparing.
            Assert.Equal(new[] { "f1", "f2" }, CsRedisManager.GetHashAll(hash).Keys.OrderBy(k => k));
            // DeleteHash returns the number of fields removed, and the removed field then reads as
            // null.
            Assert.Equal(1, CsRedisManager.DeleteHash(hash, "f1"));
            Assert.Null(CsRedisManager.GetHash(hash, "f1"));

            var text = Key("text");
            Assert.True(CsRedisManager.StringSet(text, new Item { N = 7 }));
            Assert.Equal(7, CsRedisManager.StringGet<Item>(text).N);
            Assert.True(CsRedisManager.KeyExists(text));
            Assert.True(CsRedisManager.KeyDelete(text));
            Assert.False(CsRedisManager.KeyExists(text));
            // The third argument gives the value an expiry; the final wait allows up to five
            // seconds for the key to vanish.
            CsRedisManager.StringSet(text, "plain", 1);
            Assert.Equal("plain", CsRedisManager.StringGet(text));
            Assert.True(SpinWait.SpinUntil(() => !CsRedisManager.KeyExists(text), TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task CsRedisManagerAsyncFormsListKeysAndSub()
        {
            var text = Key("async");
            Assert.True(await CsRedisManager.StringSetAsync(text, new Item { N = 3 }));
            Assert.Equal(3, (await CsRedisManager.StringGetAsync<Item>(text)).N);
            // The raw read returns the JSON text of the stored object, which shows that typed
            // values are saved as JSON.
            Assert.Contains("\"N\":3", await CsRedisManager.StringGetAsync(text));
            Assert.True(await CsRedisManager.KeyExistsAsync(text));
            Assert.True(await CsRedisManager.KeyDeleteAsync(text));

            var org = Guid.NewGuid();
            // List keys live in a hash named opt_list_ plus the org id, with one field per class
            // name. GetListKeys, GetListKey, ExistsListKeys and DeleteListKeys all read that hash.
            CsRedisManager.SetHash("opt_list_" + org, "T_FM_ORGANIZATION", "sort_T_FM_ORGANIZATION_" + org);
            Assert.Equal("sort_T_FM_ORGANIZATION_" + org, CsRedisManager.GetListKeys(org)["T_FM_ORGANIZATION"]);
            Assert.True(CsRedisManager.ExistsListKeys(org, "T_FM_ORGANIZATION"));
            Assert.Equal("sort_T_FM_ORGANIZATION_" + org, CsRedisManager.GetListKey(org, "T_FM_ORGANIZATION"));
            Assert.True(CsRedisManager.DeleteListKeys(org, "T_FM_ORGANIZATION"));
            Assert.False(CsRedisManager.ExistsListKeys(org, "T_FM_ORGANIZATION"));
            // Deleting an entry that is already gone still returns true.
            Assert.True(CsRedisManager.DeleteListKeys(org, "T_FM_ORGANIZATION"));

            // The shared queue may already hold entries, so its length is measured before and
            // compared after.
            var before = CsRedisManager.GetClient().LLen("TradeManageMessage:MQ");
            Assert.True(CsRedisManager.EnQeenTradeManageMessage("trade" + TestSettings.RunId));
            // The message lands at the head of the TradeManageMessage list and also adds one entry
            // to TradeManageMessage:MQ.
            Assert.Equal("trade" + TestSettings.RunId, CsRedisManager.GetClient().LIndex("TradeManageMessage", 0));
            Assert.Equal(before + 1, CsRedisManager.GetClient().LLen("TradeManageMessage:MQ"));

            var channel = Key("channel");
            var received = new TaskCompletionSource<string>();
            // The handler may fire once per publish; TrySetResult keeps the first message and
            // ignores repeats.
            CsRedisManager.Sub(channel, msg => received.TrySetResult(msg));
            // Published until the subscription, which starts in the background, receives it.
            for (var i = 0; i < 100 && !received.Task.IsCompleted; i++)
            {
                CsRedisManager.GetClient().Publish(channel, "hello");
                await Task.WhenAny(received.Task, Task.Delay(100));
            }
            // The loop allows about ten seconds, 100 rounds of 100 ms; the final wait fails the
            // test only if no message ever arrived.
            Assert.Equal("hello", await received.Task.WaitAsync(TimeSpan.FromSeconds(1)));
        }

        [Fact]
        public void RedisManagerAddsThePrefix()
        {
            var manager = new RedisManager();
            var db = manager.GetDatabase();
            var hash = Key("rm");
            // The hash is written under the norneza: prefix, which matches RedisPrefixKey in
            // TestSettings, and read through the manager under the bare name. This shows the
            // manager adds the prefix itself.
            db.HashSet("norneza:" + hash, new[] { new HashEntry("a", "{\"N\":5}"), new HashEntry("b", "text") });
            Assert.True(manager.HashExists(hash, "a"));
            // HashGet deserializes JSON for a class type and returns the stored text unchanged for
            // string.
            Assert.Equal(5, manager.HashGet<Item>(hash, "a").N);
            Assert.Equal("text", manager.HashGet<string>(hash, "b"));
            Assert.Equal(2, manager.HashValueAll(hash).Length);
            Assert.True(manager.HashDelete(hash, "a"));
            Assert.False(manager.HashExists(hash, "a"));
            Assert.Contains("norneza:" + hash, manager.GetAllCacheKeys());
            // Empty or null keys and fields give false or null rather than an exception.
            Assert.False(manager.HashExists("", "a"));
            Assert.Null(manager.HashGet<Item>(hash, ""));
            Assert.False(manager.HashDelete(null, "a"));

            var org = Guid.NewGuid();
            db.HashSet("norneza:opt_list_" + org, "T1", "k1");
            Assert.Equal("k1", (string)manager.GetListKeys(org).Single().Value);
            Assert.True(manager.ExistsListKeys(org, "T1"));
            Assert.Equal("k1", manager.GetListKey(org, "T1"));
            Assert.True(manager.DeleteListKeys(org, "T1"));
            Assert.False(manager.ExistsListKeys(org, "T1"));
            // A failing command (here the key holds a string, not a hash) is reported, not taken
            // for an absent field.
            db.StringSet("norneza:opt_list_" + org, "text");
            Assert.Throws<RedisServerException>(() => manager.DeleteListKeys(org, "T1"));
            Assert.Throws<RedisServerException>(() => manager.GetListKeys(org));

            var k1 = Key("tx1");
            var k2 = Key("tx2");
            // The transaction adds no prefix: the raw database checks the same bare names. Queued
            // commands run only at Execute, so k1 is absent beforehand.
            var tran = manager.CreateTransaction();
            tran.StringSetAsync(k1, "1");
            tran.StringSetAsync(k2, "2");
            Assert.False(db.KeyExists(k1));
            Assert.True(tran.Execute());
            Assert.Equal("2", (string)db.StringGet(k2));
        }

        /// <summary>
        /// The first attribute argument becomes GroupName; the rest become DicKeys, each mapped to
        /// its property's type name.
        /// </summary>
        [Redis("ORG_ID", "CODE", "NAME")]
        public class Keyed : MesEntityBase
        {
            public string CODE { get; set; }
            public string NAME { get; set; }
        }

        /// <summary>
        /// No key columns are given, so DicKeys falls back to ID alone.
        /// </summary>
        [Redis("GROUP")]
        public class Defaulted
        {
        }

        [Fact]
        public void GetRedisClassReadsTheAttribute()
        {
            var org = CsRedisHelper<T_FM_ORGANIZATION>.GetRedisClass();
            Assert.Equal("T_FM_ORGANIZATION", org.ClassName);
            Assert.Equal("ID", org.GroupName);
            Assert.Equal("GUID", org.DicKeys["ID"]);
            // A type without the attribute yields null.
            Assert.Null(CsRedisHelper<Item>.GetRedisClass());
            var keyed = CsRedisHelper<Keyed>.GetRedisClass();
            Assert.Equal("ORG_ID", keyed.GroupName);
            Assert.Equal(new[] { "CODE", "NAME" }, keyed.DicKeys.Keys);
            Assert.Equal("String", keyed.DicKeys["CODE"]);
            Assert.Equal(new[] { "ID" }, CsRedisHelper<Defaulted>.GetRedisClass().DicKeys.Keys);
        }
    }
}
