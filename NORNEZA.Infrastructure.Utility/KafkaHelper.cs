/*
 * Wraps the Confluent.Kafka client to send one keyed string message, create a topic, and read
 * string messages in batches handed to a callback before offsets are committed by hand. Produce
 * and CreateTopicAsync build and dispose their own client on each call. Consume and
 * ConsumeParallel wrap one topic in a list for RunConsume or RunConsumeParallel, whose consumers
 * have auto-commit off and partition-end events on. RunConsume flushes at every commitPeriod-th
 * message or at a partition end. RunConsumeParallel reads one batch with concurrent tasks, sorts
 * it by offset and flushes it once.
 */
using Confluent.Kafka.Admin;
using Confluent.Kafka;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace NORNEZA.Infrastructure.Utility
{
    public static class KafkaHelper
    {
        /// <summary>
        /// Produce生产数据
        /// </summary>
        /// <param name="broker"></param>
        /// <param name="topic"></param>
        /// <param name="key"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public static async Task Produce(string broker, string topic, string key, string text)
        {
            // A producer is built and disposed on every call, so no connection is kept between
            // calls.
            var config = new ProducerConfig
             {
                 BootstrapServers = broker,
             };
            using (var producer = new ProducerBuilder<string, string>(config).Build())
            {

                // The null check runs inside the using block, so the producer just built is still
                // disposed when it throws; an empty string passes.
                if (text == null)
                    throw new Exception("内容不可为空");
                try
                {
                    // Awaiting ProduceAsync waits for the broker's delivery report, so a failed
                    // delivery surfaces here as a ProduceException.
                    await producer.ProduceAsync(topic,
                            new Confluent.Kafka.Message<string, string>
                            {
                                Key = key,
                                Value = text
                            }
                        );
                }
                catch (ProduceException<string, string> e)
                {
                    // The new Exception keeps the Kafka error text and error code in its message,
                    // but the original exception is not attached as the inner exception.
                    throw new Exception($"failed to deliver message: {e.Message} [{e.Error.Code}]");
                }
            }
        }

        /// <summary>
        /// kafka消费(一定要使用task异步调用，不要阻塞调用线程)
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="broker"></param>
        /// <param name="cts"></param>
        /// <param name="action">业务回调方法</param>
        /// <param name="commitPeriod">x条手动提交一次offset</param>
        /// <returns></returns>
        public async static Task Consume(string broker, string topic, CancellationTokenSource cts, Action<List<string>> action, int commitPeriod = 5, string groupId = "optKafkaGroup",bool isContinue=false)
        {
            // RunConsume is called without await and runs synchronously, so this method returns
            // only when the loop stops: after the first flush or partition end when isContinue is
            // false, otherwise on cancellation or error.
            RunConsume(broker, new List<string> { topic }, cts.Token, commitPeriod, groupId, action, isContinue);
        }
        public async static Task ConsumeParallel(string broker, string topic, CancellationTokenSource cts, Action<List<string>> action, int commitPeriod = 5, string groupId = "optKafkaGroup")
        {
            // Like Consume, but reads a single batch of commitPeriod results with parallel tasks,
            // commits once and returns; there is no isContinue loop.
            RunConsumeParallel(broker, new List<string> { topic }, cts.Token, commitPeriod, groupId, action);
        }
        /// <summary>
        /// 创建主题
        /// </summary>
        /// <param name="broker"></param>
        /// <param name="topic"></param>
        /// <param name="replicationFactor"></param>
        /// <param name="numPartitions"></param>
        /// <returns></returns>
        public async static Task CreateTopicAsync(string broker, string topic, short replicationFactor = 1, short numPartitions = 1)
        {
            var config = new AdminClientConfig
            {
                BootstrapServers = broker
            };

            using (var adminClient = new AdminClientBuilder(config).Build())
            {
                try
                {
                    // Only one topic is requested, so Results[0] in the catch is that topic's
                    // outcome; a topic that already exists also ends in CreateTopicsException and
                    // is rethrown.
                    await adminClient.CreateTopicsAsync(new List<TopicSpecification>
                    {
                        new TopicSpecification { Name = topic, ReplicationFactor = replicationFactor, NumPartitions = numPartitions }
                    });
                }
                catch (CreateTopicsException e)
                {
                    Console.WriteLine($"An error occured creating topic {e.Results[0].Topic}: {e.Results[0].Error.Reason}");
                    throw e;
                }
            }
        }

        #region Private Area
        /*  私有方法   */

        /// <summary>
        /// 消费(顺序消费)
        /// </summary>
        /// <param name="brokerList"></param>
        /// <param name="topics"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="commitPeriod">x条手动提交一次offset</param>
        private static void RunConsume(string brokerList, List<string> topics, CancellationToken cancellationToken, int commitPeriod, string groupId, Action<List<string>> action,bool isContinue)
        {
            // Auto-commit is off, so offsets move only through the explicit Commit calls below;
            // EnablePartitionEof makes Consume return a result with IsPartitionEOF set when a
            // partition is drained, which triggers the early flush.
            var config = new ConsumerConfig
            {
                BootstrapServers = brokerList,
                GroupId = groupId,
                EnableAutoCommit = false,
                StatisticsIntervalMs = 5000,
                SessionTimeoutMs = 6000,//链接失效的超时时间
                //AutoOffsetReset设置成 earliest 就会从头消费所有消息，在消费之前还是会判断当前groupid最近一次消费的位置，如果在有效保存时间内，
                //会接着上次的位置开始消费，如果超过了时间，消息已经过期，才会从头消费，所以保证Group id里的消费位置是无效的就可以消费所有消息了
                AutoOffsetReset = AutoOffsetReset.Earliest,
                EnablePartitionEof = true
            };

            using (var consumer = new ConsumerBuilder<Ignore, string>(config)
                .SetErrorHandler((_, e) => Console.WriteLine($"Error: {e.Reason}"))
                .SetStatisticsHandler((_, json) => Console.WriteLine($"Statistics: {json}"))
                .SetPartitionsAssignedHandler((c, partitions) =>
                {
                    Console.WriteLine($"Assigned partitions: [{string.Join(", ", partitions)}]");
                })
                .SetPartitionsRevokedHandler((c, partitions) =>
                {
                    Console.WriteLine($"Revoking assignment: [{string.Join(", ", partitions)}]");
                })
                .Build())
            {
                // Subscribe only registers the topics; partitions are assigned during the first
                // Consume calls, which is when the assigned handler above prints.
                consumer.Subscribe(topics);

                ConsumeResult<Ignore, string> consumeResult = null;//最新消息
                ConsumeResult<Ignore, string> lastConsumeResult = null;//之前消息(至于上次消息提交的地方)
                // Buffers message values between flushes; it is cleared after each flush, even
                // when the commit throws.
                var valueList = new List<string>();
                try
                {
                    while (true)
                    {
                        try
                        {
                            // Consume blocks until a message, a partition-end event or
                            // cancellation; cancellation throws OperationCanceledException, caught
                            // outside the loop, which closes the consumer and rethrows.
                            consumeResult = consumer.Consume(cancellationToken);
                            // At the end of a partition, leftover messages are handed to the
                            // callback even if fewer than commitPeriod have arrived.
                            // lastConsumeResult is the most recently added message.
                            if (consumeResult.IsPartitionEOF)
                            {
                                //如果后面没有数据了，立刻执行,且提交偏移量
                                if (lastConsumeResult != null && valueList.Any())
                                {
                                    //数据处理业务回调
                                    action(valueList);
                                    //kafka消费者提交当前偏移量
                                    try
                                    {
                                        // The commit comes after the callback returns, which gives
                                        // at-least-once delivery. It covers every partition read
                                        // so far. The finally block still empties the list if the
                                        // commit throws.
                                        consumer.Commit();
                                    }
                                    catch (KafkaException e)
                                    {
                                        Console.WriteLine($"Commit error: {e.Error.Reason}");
                                        throw e;
                                    }
                                    finally
                                    {
                                        //清空已消费集合等待下一次消费
                                        valueList.Clear();
                                    }

                                }
                                // With isContinue false the method returns at the first partition
                                // end even if nothing was buffered; with true it keeps reading
                                // past the end.
                                if (isContinue == false)
                                {
                                    break;
                                }
                                continue;
                            }

                            //当前队列中待处理消息
                            valueList.Add(consumeResult.Message.Value);
                            // Because the list is cleared after every flush, Count % commitPeriod
                            // is zero only when it holds exactly commitPeriod items; e.g. with
                            // commitPeriod 5 the fifth buffered message triggers the callback and
                            // commit, and messages six to ten form the next batch.
                            if (valueList.Count % commitPeriod == 0)
                            {
                                //数据处理业务回调
                                action(valueList);
                                //kafka消费者提交当前偏移量
                                try
                                {
                                    // Commit() takes the offsets stored by Consume, the one after
                                    // each message read, on every partition of the batch, so
                                    // the next read starts at the following messages.
                                    consumer.Commit();
                                }
                                catch (KafkaException e)
                                {
                                    Console.WriteLine($"Commit error: {e.Error.Reason}");
                                    throw e;
                                }
                                finally
                                {
                                    //清空已消费集合等待下一次消费
                                    valueList.Clear();
                                }
                                // Without isContinue the method returns after the first full
                                // batch, so further reading needs another call.
                                if (isContinue == false)
                                {
                                    break;
                                }
                                continue;
                            }
                            //记录上一次消息
                            lastConsumeResult = consumeResult;
                        }
                        catch (ConsumeException e)
                        {
                            Console.WriteLine($"Consume error: {e.Error.Reason}");
                            throw e;
                        }
                    }
                }
                catch (OperationCanceledException e)
                {
                    // Close leaves the consumer group before the using block disposes the
                    // consumer.
                    Console.WriteLine("Closing consumer.");
                    consumer.Close();
                    throw e;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// 消费(并行同时消费指定条数为一批次)
        /// </summary>
        /// <param name="brokerList"></param>
        /// <param name="topics"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="commitPeriod">x条手动提交一次offset</param>
        private static void RunConsumeParallel(string brokerList, List<string> topics, CancellationToken cancellationToken, int commitPeriod, string groupId, Action<List<string>> action)
        {
            var config = new ConsumerConfig
            {
                BootstrapServers = brokerList,
                GroupId = groupId,
                EnableAutoCommit = false,
                StatisticsIntervalMs = 5000,
                SessionTimeoutMs = 6000,//链接失效的超时时间
                                        //AutoOffsetReset设置成 earliest 就会从头消费所有消息，在消费之前还是会判断当前groupid最近一次消费的位置，如果在有效保存时间内，
                                        //会接着上次的位置开始消费，如果超过了时间，消息已经过期，才会从头消费，所以保证Group id里的消费位置是无效的就可以消费所有消息了
                AutoOffsetReset = AutoOffsetReset.Earliest,
                EnablePartitionEof = true
            };

            // No using block here; the consumer is disposed in the outer finally, after Close on
            // the cancellation path.
            var consumer = new ConsumerBuilder<Ignore, string>(config)
                .SetErrorHandler((_, e) => Console.WriteLine($"Error: {e.Reason}"))
                .SetStatisticsHandler((_, json) => Console.WriteLine($"Statistics: {json}"))
                .SetPartitionsAssignedHandler((c, partitions) =>
                {
                    Console.WriteLine($"Assigned partitions: [{string.Join(", ", partitions)}]");
                })
                .SetPartitionsRevokedHandler((c, partitions) =>
                {
                    Console.WriteLine($"Revoking assignment: [{string.Join(", ", partitions)}]");
                })
                .Build();
            try
            {
                consumer.Subscribe(topics);
                // Filled by several tasks at once, so each add is locked on the list itself.
                List<ConsumeResult<Ignore, string>> consumeResultList = new List<ConsumeResult<Ignore, string>>();

                var valueList = new List<string>();
                try
                {

                    //同时处理commitPeriod条数据
                    var tasks = new Task[commitPeriod];
                    for (int i = 0; i < commitPeriod; i++)
                    {
                        tasks[i] = Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                // The consumer is not thread-safe, so one task consumes at a time.
                                ConsumeResult<Ignore, string> consumeResult;
                                lock (consumer)
                                    consumeResult = consumer.Consume(cancellationToken);
                                lock (consumeResultList)
                                {
                                    consumeResultList.Add(consumeResult);
                                }
                            }
                            catch (ConsumeException e)
                            {
                                Console.WriteLine($"Consume error: {e.Error.Reason}");
                                throw e;
                            }
                        });
                    }
                    // WaitAll blocks until every task has its result; an exception inside a task
                    // comes out wrapped in an AggregateException, which reaches the general catch
                    // below.
                    Task.WaitAll(tasks);
                    //顺序化，防止kafka严格partion禁止乱序
                    consumeResultList = consumeResultList.OrderBy(i => i.Offset.Value).ToList();

                    // The offset sort ignores the partition, so offset 3 on one partition lands
                    // before offset 7 on another; here partition-end results, whose Message is
                    // null, and empty values are dropped.
                    foreach (var item in consumeResultList)
                    {
                        if (item.Message != null && (!string.IsNullOrEmpty(item.Message.Value)))
                        { valueList.Add(item.Message.Value); }
                    }
                    // When every result was a partition end or empty, neither the callback nor the
                    // commit runs.
                    if (valueList.Any())
                    {
                        // The callback runs first, so a batch it throws on is not committed and is
                        // read again.
                        action(valueList);

                        //kafka消费者提交最后的偏移量
                        // Commit() takes the offsets Consume stored on every partition of the batch.
                        consumer.Commit();
                    }
                }

                catch (OperationCanceledException e)
                {
                    Console.WriteLine("Closing consumer.");
                    consumer.Close();
                    throw e;
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            finally
            {
                //消费关闭资源释放
                consumer?.Dispose();
            }
        }
        #endregion
    }
}
