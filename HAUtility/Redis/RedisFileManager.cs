/*
 * Keeps whole files as Redis string values. RedisFileData pairs a key with a file's bytes; Read,
 * Store and Delete move it to and from Redis, and the static helpers load it from or save it to
 * disk. Start and Stop guard the connection with lockRedis, while Read, Store and Delete use it as
 * it is. These three therefore need Start to have succeeded: before Start or after Stop, redis is
 * null and they throw.
 */
using System.IO;
using StackExchange.Redis;

namespace HAUtility.Redis
{
    public class RedisFileData
    {
        public string Key { get; private set; }
        public byte[] Data { get; private set; }

        public RedisFileData(string key, byte[] data)
        {
            Key = key;
            Data = data;
        }
    }

    /// <summary>
    /// Keeps files in the Redis at address:port, each file's bytes under its key.
    /// </summary>
    public class RedisFileManager
    {
        private readonly object lockRedis = new object();
        private ConnectionMultiplexer redis;

        /// <summary>
        /// Opens the connection, or keeps the one that is open; throws when it can't connect.
        /// </summary>
        public void Start(string redisAddress, int redisPort)
        {
            lock (lockRedis)
            {
                // A dropped connection is disposed and replaced. A live one is kept even when the
                // address or port differ from those it was opened with.
                if (redis == null || redis.IsConnected == false)
                {
                    Stop();
                    redis = RedisConnector.Connect(redisAddress, redisPort);
                }
            }
        }

        public void Stop()
        {
            lock (lockRedis)
            {
                if (redis != null)
                {
                    redis.Dispose();
                    redis = null;
                }
            }
        }

        public RedisFileData Read(string key)
        {
            // A missing key gives a null RedisValue, whose conversion to byte[] is null, so Read
            // returns null rather than an empty file.
            byte[] data = redis.GetDatabase().StringGet(key);
            return data == null ? null : new RedisFileData(key, data);
        }

        public void Store(RedisFileData fileData)
        {
            redis.GetDatabase().StringSet(fileData.Key, fileData.Data);
        }

        public void Delete(string key)
        {
            redis.GetDatabase().KeyDelete(key);
        }

        public static RedisFileData ReadFileFromDisk(string key, string filePath)
        {
            return new RedisFileData(key, File.ReadAllBytes(filePath));
        }

        public static void WriteFileToDisk(RedisFileData fileData, string filePath)
        {
            File.WriteAllBytes(filePath, fileData.Data);
        }
    }
}
