/*
 * Checks KafkaHelper against the broker at KAFKA_BROKER or the default loopback address: topic
 * creation, keyed producing, and batch consuming with commits. Each test makes its own topic with
 * a random suffix and derives group names from it, so tests don't share offsets. The consume tests
 * call KafkaHelper again with the same group to show that a finished call commits what it handed
 * over and that the next call resumes after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Confluent.Kafka;
using Confluent.Kafka.Admin;
using NORNEZA.Infrastructure.Utility;
using Xunit;

namespace NORNEZA.Infrastructure.Tests
{
    /// <summary>
    /// Runs against the Kafka stand-in (stubs/kafka-broker), which .ci/run starts on
    /// 127.0.0.1:19092, or at KAFKA_BROKER.
    /// </summary>
    public class KafkaTests
    {
        private static readonly string Broker = Environment.GetEnvironmentVariable("KAFKA_BROKER") ?? "127.0.0.1:19092";

        private static async Task<string> NewTopic()
        {
            var topic = "topic-" + Guid.NewGuid().ToString("N");
            // Created with KafkaHelper's defaults, which the first test expects to give a single
            // partition.
            await KafkaHelper.CreateTopicAsync(Broker, topic);
            return topic;
        }

        private static async Task Produce(string topic, params string[] values)
        {
            // Each key is "k-" plus its value so consumers can check that key and value pair up,
            // and the sends are awaited one by one to keep their order.
            foreach (var value in values)
                await KafkaHelper.Produce(Broker, topic, "k-" + value, value);
        }

        [Fact]
        public async Task CreateTopicMakesOnePartitionOnce()
        {
            var topic = await NewTopic();
            using (var admin = new AdminClientBuilder(new AdminClientConfig { BootstrapServers = Broker }).Build())
                Assert.Single(admin.GetMetadata(topic, TimeSpan.FromSeconds(10)).Topics.Single().Partitions);
            // Creating the same topic a second time surfaces the broker's TopicAlreadyExists as a
            // CreateTopicsException.
            var error = await Assert.ThrowsAsync<CreateTopicsException>(() => KafkaHelper.CreateTopicAsync(Broker, topic));
            Assert.Equal(ErrorCode.TopicAlreadyExists, error.Results.Single().Error.Code);
        }

        [Fact]
        public async Task ProduceDeliversKeyedMessages()
        {
            var topic = await NewTopic();
            await Produce(topic, "a", "b");
            // A null value is refused with a plain Exception, and its message text is compared
            // exactly.
            var error = await Assert.ThrowsAsync<Exception>(() => KafkaHelper.Produce(Broker, topic, "k", null));
            Assert.Equal("内容不可为空", error.Message);

            // A fresh group with Earliest reset starts at the first message, so both records are
            // read in order.
            var config = new ConsumerConfig { BootstrapServers = Broker, GroupId = "check-" + topic, AutoOffsetReset = AutoOffsetReset.Earliest };
            using (var consumer = new ConsumerBuilder<string, string>(config).Build())
            {
                consumer.Subscribe(topic);
                var first = consumer.Consume(TimeSpan.FromSeconds(20));
                var second = consumer.Consume(TimeSpan.FromSeconds(20));
                Assert.Equal(new[] { "k-a:a", "k-b:b" }, new[] { first, second }.Select(r => r.Message.Key + ":" + r.Message.Value));
                consumer.Close();
            }
        }

        [Fact]
        public async Task ConsumeHandsOrderedBatchesAndCommits()
        {
            var topic = await NewTopic();
            var group = "group-" + topic;
            await Produce(topic, "m1", "m2", "m3", "m4", "m5");
            var batches = new List<string[]>();
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                // With a batch size of 2 the call hands over m1,m2 and returns. Because that batch
                // is committed, the second call, asked for 5, gets only the remaining three as one
                // shorter batch.
                await KafkaHelper.Consume(Broker, topic, cts, list => batches.Add(list.ToArray()), 2, group);
                Assert.Equal(new[] { "m1,m2" }, batches.Select(b => string.Join(",", b)));

                batches.Clear();
                await KafkaHelper.Consume(Broker, topic, cts, list => batches.Add(list.ToArray()), 5, group);
                Assert.Equal(new[] { "m3,m4,m5" }, batches.Select(b => string.Join(",", b)));
            }
        }

        [Fact]
        public async Task ConsumeContinuesUntilCancelled()
        {
            var topic = await NewTopic();
            await Produce(topic, "c1", "c2", "c3");
            var batches = new List<string>();
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var seen = new TaskCompletionSource<bool>();
            // The trailing true keeps Consume running after the topic is drained: c3 still arrives
            // as a batch of one, and the call ends only through cancellation.
            var running = Task.Run(() => KafkaHelper.Consume(Broker, topic, cts, list =>
            {
                batches.Add(string.Join(",", list));
                if (batches.Count == 2) seen.TrySetResult(true);
            }, 2, "group-" + topic, true));
            // The test waits on the second batch rather than on the consume task, which does not
            // finish on its own.
            await seen.Task.WaitAsync(TimeSpan.FromSeconds(60));
            Assert.Equal(new[] { "c1,c2", "c3" }, batches);
            cts.Cancel();
            // After cancellation the running consume is expected to fault with
            // OperationCanceledException or a subclass.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running.WaitAsync(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public async Task ConsumeParallelCommitsOneOrderedBatch()
        {
            var topic = await NewTopic();
            var group = "group-" + topic;
            await Produce(topic, "p1", "p2", "p3", "p4");
            var batches = new List<string>();
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                // Each call hands over one batch and returns: asking for 3 gives p1..p3, then
                // asking for 1 gives p4, each committed before the next call with the same group
                // starts.
                await KafkaHelper.ConsumeParallel(Broker, topic, cts, list => batches.Add(string.Join(",", list)), 3, group);
                await KafkaHelper.ConsumeParallel(Broker, topic, cts, list => batches.Add(string.Join(",", list)), 1, group);

                // One more than the waiting messages: the last result is the end of the partition.
                await Produce(topic, "p5", "p6");
                // Asking for 3 when only p5 and p6 wait yields the short batch p5,p6. The
                // following call for 1 adds no batch, as the final list shows.
                await KafkaHelper.ConsumeParallel(Broker, topic, cts, list => batches.Add(string.Join(",", list)), 3, group);
                await KafkaHelper.ConsumeParallel(Broker, topic, cts, list => batches.Add(string.Join(",", list)), 1, group);
            }
            Assert.Equal(new[] { "p1,p2,p3", "p4", "p5,p6" }, batches);
        }

        [Fact]
        public async Task BatchesCommitEveryPartitionTheyRead()
        {
            var topic = "topic-" + Guid.NewGuid().ToString("N");
            // Made with two partitions, matching the partitions 0 and 1 that Committed reads, so
            // the eight keyed messages can land on both.
            await KafkaHelper.CreateTopicAsync(Broker, topic, 1, 2);
            foreach (var value in Enumerable.Range(0, 8).Select(i => "v" + i))
                await KafkaHelper.Produce(Broker, topic, "key-" + value, value);
            var seen = new List<string>();
            var parallelSeen = new List<string>();
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                // Separate groups keep the two consumers' commits apart, so each total is checked
                // on its own.
                await KafkaHelper.Consume(Broker, topic, cts, list => seen.AddRange(list), 3, "group-" + topic);
                await KafkaHelper.ConsumeParallel(Broker, topic, cts, list => parallelSeen.AddRange(list), 4, "parallel-" + topic);
            }
            // The offsets committed on the two partitions add up to the messages handed over.
            Assert.Equal(seen.Count, Committed(topic, "group-" + topic));
            Assert.Equal(parallelSeen.Count, Committed(topic, "parallel-" + topic));
        }

        /// <summary>
        /// Sums the committed offsets of partitions 0 and 1; a partition with no commit reports a
        /// negative special offset, which Math.Max turns into 0. Offsets start at 0, so a committed
        /// offset equals the number of messages consumed from that partition.
        /// </summary>
        private static long Committed(string topic, string group)
        {
            using (var consumer = new ConsumerBuilder<Ignore, string>(new ConsumerConfig { BootstrapServers = Broker, GroupId = group }).Build())
                return consumer.Committed(new[] { new TopicPartition(topic, 0), new TopicPartition(topic, 1) }, TimeSpan.FromSeconds(10)).Sum(t => Math.Max(0, t.Offset.Value));
        }

        [Fact]
        public async Task ConsumeParallelLeavesAFailedBatchUncommitted()
        {
            var topic = await NewTopic();
            var group = "group-" + topic;
            await Produce(topic, "f1", "f2");
            var batches = new List<string>();
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            {
                // The handler throws for the first batch and the exception leaves ConsumeParallel
                // uncommitted, so the next call with the same group receives f1,f2 again.
                await Assert.ThrowsAsync<InvalidOperationException>(() => KafkaHelper.ConsumeParallel(Broker, topic, cts, list => throw new InvalidOperationException("failed"), 2, group));
                await KafkaHelper.ConsumeParallel(Broker, topic, cts, list => batches.Add(string.Join(",", list)), 2, group);
            }
            Assert.Equal(new[] { "f1,f2" }, batches);
        }
    }
}
