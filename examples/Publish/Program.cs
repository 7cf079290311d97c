/*
 * Builds one publish pipeline from the command line and runs it to completion. The first argument
 * picks the pipeline kind, and all later arguments are read into a PublishConfig. Progress events
 * are printed to the console, and the asynchronous Start is waited on synchronously. The exit code
 * is 0 on success, 1 if the pipeline throws, and 2 for a missing or unknown kind.
 */
using Star.LauncherCore.PublishTool;
using System;
using System.Linq;

namespace Star.Publish
{
    /// <summary>
    /// 发布示例：Publish &lt;game|h5|launcher&gt; [-config publishConfig.json] [-&lt;成员&gt; &lt;值&gt; ...]
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // The config is read before the kind is checked, so it is loaded even when the usage
            // message follows; with no arguments, Skip(1) just yields an empty array.
            var config = PublishConfig.LoadFromArgs(args.Skip(1).ToArray());
            BasePipeline pipeline;
            // FirstOrDefault gives null when there are no arguments, which falls to the default
            // branch.
            switch (args.FirstOrDefault())
            {
                case "game":
                    pipeline = new GameVersionPipeline(config);
                    break;
                case "h5":
                    pipeline = new H5Pipeline(config);
                    break;
                case "launcher":
                    pipeline = new LauncherVersionPipeline(config);
                    break;
                default:
                    Console.Error.WriteLine("用法: Publish <game|h5|launcher> [-config publishConfig.json] [-<成员> <值> ...]");
                    return 2;
            }
            // P0 multiplies by 100 and rounds to a whole percent, so 0.25 prints as 25 with the
            // culture's percent sign.
            pipeline.onProgressEvent += (percentage, msg) => Console.WriteLine($"{percentage:P0} {msg}");
            try
            {
                // GetResult blocks Main and rethrows the task's own exception rather than an
                // AggregateException, so the catch below sees the real message.
                pipeline.Start().GetAwaiter().GetResult();
                Console.WriteLine("发布完成: " + config.publishFolder);
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("发布失败: " + e.Message);
                return 1;
            }
        }
    }
}
