// Stand-in for HTTPServer.jar, the separate streaming program that the Droid Sync Manager service
// runs for a "st;<file>" request; the real one can't be had. Run as
// "java -jar HTTPServer.jar <file> <port>", it serves that file's bytes over HTTP on that port,
// whatever path is asked for, until it is killed.
import com.sun.net.httpserver.HttpServer;
import java.io.OutputStream;
import java.net.InetSocketAddress;
import java.nio.file.Files;
import java.nio.file.Path;
import java.nio.file.Paths;

public class HTTPServer {
    public static void main(String[] args) throws Exception {
        Path file = Paths.get(args[0]);
        HttpServer server = HttpServer.create(new InetSocketAddress(Integer.parseInt(args[1])), 0);
        server.createContext("/", exchange -> {
            exchange.sendResponseHeaders(200, Files.size(file));
            try (OutputStream body = exchange.getResponseBody()) {
                Files.copy(file, body);
            }
        });
        server.start();
    }
}
