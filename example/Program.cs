/*
 * Drives one CardReader from the command line as a hosting page would. It queries the control's
 * IObjectSafety for IDispatch and prints the HRESULT and the enabled options, then hooks both
 * upload events to the console and sets str_Params from the first argument. Finally it calls the
 * public method named by the second argument with the remaining arguments and prints what it
 * returns.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

/// <summary>
/// 示例宿主：只做网页所做的部分。像 object 标签那样创建控件，像 IE 那样询问 IDispatch 的脚本安全性，
/// 挂上事件，设置 str_Params，再像页面脚本经 IDispatch 那样按名字调用一个公共方法并打印结果。
/// 用法: Example.exe str_Params 方法名 [参数...]
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("用法: Example.exe str_Params 方法名 [参数...]");
            return 2;
        }
        CardReader.CardReader reader = new CardReader.CardReader();
        Guid iid = new Guid("00020400-0000-0000-C000-000000000046");
        int supported = 0, enabled = 0;
        int hr = ((CardReader.IObjectSafety)reader).GetInterfaceSafetyOptions(ref iid, ref supported, ref enabled);
        Console.WriteLine("IObjectSafety(IDispatch): " + hr + ", " + enabled);
        reader.FileUploadCompleted += () => Console.WriteLine("FileUploadCompleted");
        reader.FileUploadFailed += () => Console.WriteLine("FileUploadFailed");
        reader.str_Params = args[0];
        // Single throws unless exactly one public method has that name and as many parameters as
        // there are remaining arguments.
        MethodInfo method = typeof(CardReader.CardReader).GetMethods().Single(m => m.Name == args[1] && m.GetParameters().Length == args.Length - 2);
        // Each argument is converted to its parameter's type with the invariant culture, so
        // "12.34" parses as a double whatever the machine locale.
        object[] values = method.GetParameters().Select((p, i) => Convert.ChangeType(args[i + 2], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        Console.WriteLine(method.Invoke(reader, values));
        return 0;
    }
}
