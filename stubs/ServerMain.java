// Stand-in for the PAWZ graph-all server, another product: writes the arguments it was started with,
// one a line, to the log file it is given (fourth from the end), then runs until it is stopped.
package com.alvovel.pawz.graphall.server;

import java.io.PrintWriter;

public class ServerMain
{
    public static void main(String[] args) throws Exception
    {
        try (PrintWriter log = new PrintWriter(args[args.length - 4]))
        {
            for (String arg : args)
                log.println(arg);
        }
        Thread.sleep(Long.MAX_VALUE);
    }
}
