// A stand-in for the game server, used by the tests and for trying the app without downloads.
// It is NOT the real game: it reads server.properties, creates the world folder, prints log lines
// in the game's format, lets TCP clients join by sending their name (one line), and answers a few
// console commands (list, say, save-off, save-on, save-all, stop).
import java.io.*;
import java.net.*;
import java.nio.charset.StandardCharsets;
import java.nio.file.*;
import java.time.LocalTime;
import java.time.format.DateTimeFormatter;
import java.util.*;
import java.util.zip.GZIPOutputStream;

public class StandInServer {
    // stdout is written as UTF-8 whatever the platform default is, like the runner reads it.
    static final PrintStream OUT = new PrintStream(new FileOutputStream(FileDescriptor.out), true, StandardCharsets.UTF_8);
    static final DateTimeFormatter TIME = DateTimeFormatter.ofPattern("HH:mm:ss");
    // Names in join order; every access is synchronized on the set itself.
    static final Set<String> PLAYERS = new LinkedHashSet<>();

    // ---------------- Log ----------------
    static synchronized void log(String level, String msg) {
        OUT.println("[" + LocalTime.now().format(TIME) + "] [Server thread/" + level + "]: " + msg);
    }

    static void log(String msg) { log("INFO", msg); }

    // ---------------- Start-up ----------------
    public static void main(String[] args) throws Exception {
        long t0 = System.nanoTime();
        log("Starting stand-in server");
        // java-properties format (Latin-1 with unicode escapes), as the app writes it.
        Properties props = new Properties();
        Path propsFile = Path.of("server.properties");
        if (Files.exists(propsFile)) try (InputStream in = Files.newInputStream(propsFile)) { props.load(in); }
        int port = Integer.parseInt(props.getProperty("server-port", "25565").trim());
        int max = Integer.parseInt(props.getProperty("max-players", "20").trim());
        String level = props.getProperty("level-name", "").trim();
        if (level.isEmpty()) level = "world";

        Path levelDat = Path.of(level, "level.dat");
        if (!Files.exists(levelDat)) {
            log("Preparing level \"" + level + "\"");
            Files.createDirectories(levelDat.getParent());
            // An empty root compound tag (type 10, empty name, end tag), gzipped like the real file.
            try (OutputStream o = new GZIPOutputStream(Files.newOutputStream(levelDat))) { o.write(new byte[] {10, 0, 0, 0}); }
        }

        log("Starting server on 0.0.0.0:" + port);
        ServerSocket listener = new ServerSocket();
        try {
            listener.bind(new InetSocketAddress("0.0.0.0", port));
        } catch (BindException e) {
            log("WARN", "**** FAILED TO BIND TO PORT!");
            log("WARN", "Perhaps a server is already running on that port?");
            System.exit(1);
        }
        Thread acceptor = new Thread(() -> {
            while (true) {
                try {
                    Socket s = listener.accept();
                    new Thread(() -> serve(s)).start();
                } catch (IOException e) {
                    return;
                }
            }
        });
        acceptor.setDaemon(true);
        acceptor.start();
        log(String.format(Locale.ROOT, "Done (%.1fs)! For help, type \"help\"", (System.nanoTime() - t0) / 1e9));

        // ---------------- Console ----------------
        BufferedReader console = new BufferedReader(new InputStreamReader(System.in, StandardCharsets.UTF_8));
        String line;
        while ((line = console.readLine()) != null) {
            String cmd = line.trim();
            String word = cmd.split(" ", 2)[0];
            switch (word) {
                case "" -> { }
                case "list" -> {
                    synchronized (PLAYERS) {
                        log("There are " + PLAYERS.size() + " of a max of " + max + " players online: " + String.join(", ", PLAYERS));
                    }
                }
                case "say" -> log(cmd.length() > 4 ? "[Server] " + cmd.substring(4) : "Unknown or incomplete command, see below for error");
                case "save-off" -> log("Automatic saving is now disabled");
                case "save-on" -> log("Automatic saving is now enabled");
                case "save-all" -> {
                    log("Saving the game (this may take a moment!)");
                    log("Saved the game");
                }
                case "stop" -> stop(listener);
                default -> log("Unknown or incomplete command, see below for error");
            }
        }
        // stdin closes when the parent process goes away; stopping then keeps the stand-in from
        // lingering on the port (the real game would keep running).
        stop(listener);
    }

    static void stop(ServerSocket listener) throws IOException {
        log("Stopping the server");
        listener.close();
        System.exit(0);
    }

    // ---------------- Players ----------------
    // One thread per connection: the first line is the player's name, and the player stays online
    // until the client disconnects.
    static void serve(Socket s) {
        String name = null;
        try (s; BufferedReader in = new BufferedReader(new InputStreamReader(s.getInputStream(), StandardCharsets.UTF_8))) {
            String first = in.readLine();
            if (first == null || first.isBlank()) return;
            synchronized (PLAYERS) {
                // A name that is already online is refused; the connection just closes.
                if (!PLAYERS.add(first.trim())) return;
                name = first.trim();
            }
            log(name + " joined the game");
            while (in.readLine() != null) { }
        } catch (IOException ignored) {
        } finally {
            if (name != null) {
                synchronized (PLAYERS) { PLAYERS.remove(name); }
                log(name + " left the game");
            }
        }
    }
}
