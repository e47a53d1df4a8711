// STAND-IN for the bank's Java EDI client (ediclientws.jar), which is outside code that can't be
// had here. A local folder stands in for the bank's EDI server: files sent land in its inbox/,
// files waiting for download sit in its outbox/. It does only what EDI Agente reads from the real
// client: "ok" lines on standard output and its log under app/logs/.
//
// Settings, in ediclient-standin.properties in the working directory (the EDI folder):
//   servidor=<folder standing in for the server>
//   envio=<send folder>|<send folder>...   (each active system's Remessa folder)
//   recebimento=<folder received files are saved into>
//
// Usage: java -jar ediclientws.jar --transfer upload|download|all

import java.io.*;
import java.nio.charset.StandardCharsets;
import java.nio.file.*;
import java.text.SimpleDateFormat;
import java.util.*;

public class EdiClient {
    private static PrintWriter log;
    private static int erros = 0;

    public static void main(String[] args) throws Exception {
        String transfer = args.length >= 2 && args[0].equals("--transfer") ? args[1] : "";
        Properties cfg = new Properties();
        try (Reader r = Files.newBufferedReader(Paths.get("ediclient-standin.properties"), StandardCharsets.UTF_8)) {
            cfg.load(r);
        }
        Path servidor = Paths.get(cfg.getProperty("servidor"));
        Path logs = Paths.get("app", "logs");
        Files.createDirectories(logs);
        String dia = new SimpleDateFormat("yyyy-MM-dd").format(new Date());
        log = new PrintWriter(new OutputStreamWriter(new FileOutputStream(
                logs.resolve("edi-agente_" + dia + "_standin.log").toFile(), true), "ISO-8859-1"), true);

        if (!transfer.equals("upload") && !transfer.equals("download") && !transfer.equals("all")) {
            escrever("ERROR", "Parametro --transfer invalido: " + transfer);
            erros++;
        } else {
            escrever("INFO", "Registrado o serial no servidor com sucesso");
            if (!transfer.equals("download")) enviar(servidor.resolve("inbox"), cfg.getProperty("envio", ""));
            if (!transfer.equals("upload")) receber(servidor.resolve("outbox"), Paths.get(cfg.getProperty("recebimento")));
        }
        escrever("INFO", "Codigo finalizacao: " + erros);
        log.close();
        System.exit(erros == 0 ? 0 : 1);
    }

    private static void enviar(Path inbox, String pastas) throws IOException {
        Files.createDirectories(inbox);
        for (String pasta : pastas.split("\\|")) {
            if (pasta.trim().isEmpty() || !Files.isDirectory(Paths.get(pasta.trim()))) continue;
            for (Path arquivo : listar(Paths.get(pasta.trim()))) {
                String nome = arquivo.getFileName().toString();
                List<String> recebidos = nomes(inbox);
                if (recebidos.contains(nome)) {
                    escrever("ERROR", "Falha no envio de " + nome + ". Mensagem de erro do servidor foi: Arquivo duplicado, ja recebido como #"
                            + (recebidos.indexOf(nome) + 1));
                    erros++;
                    continue;
                }
                Files.copy(arquivo, inbox.resolve(nome));
                Files.delete(arquivo);
                System.out.println("ok");
                escrever("INFO", "Removendo arquivo " + arquivo.toAbsolutePath() + " apos o envio por EDIE com sucesso");
            }
        }
    }

    private static void receber(Path outbox, Path destino) throws IOException {
        System.out.println("ok");
        List<Path> arquivos = Files.isDirectory(outbox) ? listar(outbox) : new ArrayList<>();
        if (arquivos.isEmpty()) {
            escrever("INFO", "Nenhum arquivo encontrado para baixar");
            return;
        }
        Files.createDirectories(destino);
        for (Path arquivo : arquivos) {
            Files.move(arquivo, destino.resolve(arquivo.getFileName()), StandardCopyOption.REPLACE_EXISTING);
            escrever("INFO", "Arquivo " + arquivo.getFileName() + " recebido com sucesso");
        }
    }

    private static List<Path> listar(Path pasta) throws IOException {
        List<Path> arquivos = new ArrayList<>();
        try (DirectoryStream<Path> ds = Files.newDirectoryStream(pasta)) {
            for (Path p : ds) if (Files.isRegularFile(p)) arquivos.add(p);
        }
        Collections.sort(arquivos);
        return arquivos;
    }

    private static List<String> nomes(Path pasta) throws IOException {
        List<String> nomes = new ArrayList<>();
        for (Path p : listar(pasta)) nomes.add(p.getFileName().toString());
        return nomes;
    }

    private static void escrever(String nivel, String mensagem) {
        String ts = new SimpleDateFormat("dd/MM/yyyy HH:mm:ss.SSS").format(new Date());
        log.println(String.format("%-8s%s %s", nivel, ts, mensagem));
    }
}
