using System;

namespace TradeApp;

#pragma warning disable IDE1006

/// <summary>
/// Основная точка входа приложения, отвечающая за обработку аргументов командной строки и запуск приложения.
/// </summary>
public static class Program
{
    [STAThread] // требуется для Avalonia
    public static void Main(string[] args)
    {
        // Any argument at all is handed to the command interpreter. The login window opens only
        // when no arguments are given.
        if (args.Length > 0)
            TCL.Interpreter.IntrepretateCmdLine(args);
        else
            AppGlobal.StartWithShowLoginWindow("default");
    }
}
