using System.Drawing;

namespace NorleLin;

// Generatore di codici QR scritto in C# senza librerie esterne.
// Produce una bitmap in bianco e nero da mostrare nel programma, cosi' l'utente puo'
// scansionare il codice con il telefono.
internal static class QrPuro
{
    // Tabella delle versioni usate: totale codeword, blocchi, errori di correzione per blocco.
    // Copre testi fino a circa 130 byte con correzione bassa (livello L).
    private static readonly int[][] glotabellaversioni =
    {
        new[] {  19, 1,  7 },   // versione 1
        new[] {  34, 1, 10 },   // versione 2
        new[] {  55, 1, 15 },   // versione 3
        new[] {  80, 1, 20 },   // versione 4
        new[] { 108, 1, 26 },   // versione 5
        new[] { 136, 2, 18 }    // versione 6
    };

    /// <summary>
    /// Alignment-pattern centres are indexed by version. Version 1 has none, so index 0 and 1 are
    /// unused.
    /// </summary>
    private static readonly int[] glocentrialline = { 0, 0, 18, 22, 26, 30, 34 };

    // Aritmetica in campo di Galois GF(256), come da standard QR.
    private static readonly int[] gloesponentigf = new int[512];
    private static readonly int[] glologgf = new int[256];

    static QrPuro()
    {
        int x = 1;
        for (int i = 0; i < 255; i++)
        {
            gloesponentigf[i] = x;
            glologgf[x] = i;
            x <<= 1;
            // Bytes are reduced by the polynomial 0x11D, the one QR codes use for GF(256).
            if ((x & 0x100) != 0) x ^= 0x11D;
        }
        for (int i = 255; i < 512; i++) gloesponentigf[i] = gloesponentigf[i - 255];
    }

    private static int moltiplicafnz(int a, int b)
    {
        // Zero has no logarithm, so it must be handled before the table lookups.
        if (a == 0 || b == 0) return 0;
        return gloesponentigf[glologgf[a] + glologgf[b]];
    }

    // Calcola i codeword di correzione d'errore con un LFSR (divisione polinomiale in GF 256).
    private static int[] calcolaeccfnz(int[] dati, int grado)
    {
        // This builds the generator polynomial as the product of (x - 2^i) for i from 0 to grado -
        // 1. The leading coefficient is implicit.
        int[] divisore = new int[grado];
        divisore[grado - 1] = 1;
        int radice = 1;
        for (int i = 0; i < grado; i++)
        {
            for (int j = 0; j < grado; j++)
            {
                divisore[j] = moltiplicafnz(divisore[j], radice);
                if (j + 1 < grado) divisore[j] ^= divisore[j + 1];
            }
            radice = moltiplicafnz(radice, 0x02);
        }

        int[] ecc = new int[grado];
        foreach (int b in dati)
        {
            // Each data byte shifts the remainder left and adds the generator times the feedback
            // factor. What is left at the end is the remainder, i.e. the ECC codewords.
            int fattore = b ^ ecc[0];
            System.Array.Copy(ecc, 1, ecc, 0, grado - 1);
            ecc[grado - 1] = 0;
            for (int i = 0; i < grado; i++)
                ecc[i] ^= moltiplicafnz(divisore[i], fattore);
        }
        return ecc;
    }

    // Restituisce la matrice dei moduli (true = scuro); null se il testo e' troppo lungo.
    public static bool[,]? generafnz(string testo)
    {
        byte[] byteutf = System.Text.Encoding.UTF8.GetBytes(testo);

        int versione = 0;
        for (int v = 1; v <= glotabellaversioni.Length; v++)
            if (byteutf.Length <= glotabellaversioni[v - 1][0] - 2) { versione = v; break; }
        if (versione == 0) return null;

        int[] scheda = glotabellaversioni[versione - 1];

        List<int> bit = new List<int>();
        Action<int, int> aggiungi = (valore, quanti) =>
        {
            for (int i = quanti - 1; i >= 0; i--) bit.Add((valore >> i) & 1);
        };
        aggiungi(0b0100, 4);                 // intestazione per testi in byte
        // The length field is 8 bits, so it only fits the 1-9 versions used here. Version 6 tops
        // out at 134 bytes, below 255.
        aggiungi(byteutf.Length, 8);         // lunghezza (8 bit nelle versioni qui usate)
        foreach (byte b in byteutf) aggiungi(b, 8);

        int totaleBit = scheda[0] * 8;
        // The terminator is up to 4 zero bits, shortened if capacity is already reached.
        for (int i = 0; i < 4 && bit.Count < totaleBit; i++) bit.Add(0);   // terminatore
        while (bit.Count % 8 != 0) bit.Add(0);                              // allineamento al byte

        List<int> codeword = new List<int>();
        for (int i = 0; i < bit.Count; i += 8)
        {
            int b = 0;
            for (int j = 0; j < 8; j++) b = (b << 1) | bit[i + j];
            codeword.Add(b);
        }
        int padIndex = 0xEC;
        // The padding alternates 0xEC and 0x11, since 0xEC ^ 0xFD = 0x11.
        while (codeword.Count < scheda[0]) { codeword.Add(padIndex); padIndex ^= 0xFD; }

        int numBlocchi = scheda[1];
        // The blocks have equal length: version 6 has 136 / 2 = 68 bytes per block, each with 18
        // ECC codewords.
        int lenBlocco = scheda[0] / numBlocchi;
        var blocchiDati = new List<int[]>();
        var blocchiEcc = new List<int[]>();
        for (int i = 0; i < numBlocchi; i++)
        {
            int[] b = codeword.GetRange(i * lenBlocco, lenBlocco).ToArray();
            blocchiDati.Add(b);
            blocchiEcc.Add(calcolaeccfnz(b, scheda[2]));
        }

        List<int> finale = new List<int>();
        // Data is interleaved byte by byte across the blocks, then ECC the same way. With a single
        // block the order is unchanged.
        for (int i = 0; i < lenBlocco; i++)
            foreach (var blocco in blocchiDati) finale.Add(blocco[i]);
        for (int i = 0; i < scheda[2]; i++)
            foreach (var ecc in blocchiEcc) finale.Add(ecc[i]);

        // The side length is 17 + 4 x version modules: version 1 is 21, version 6 is 41.
        int dim = 17 + 4 * versione;
        bool[,] moduli = new bool[dim, dim];
        bool[,] funzione = new bool[dim, dim];

        // Disegna un modulo di funzione e lo marca come "non utilizzabile dai dati".
        Action<int, int, bool> disegna = (x, y, scuro) =>
        {
            moduli[y, x] = scuro;
            funzione[y, x] = true;
        };

        // Pattern di temporizzazione
        for (int i = 0; i < dim; i++)
        {
            disegna(6, i, i % 2 == 0);
            disegna(i, 6, i % 2 == 0);
        }

        // Finder (tre angoli) con separatori bianchi
        int[][] angoli = { new[] { 3, 3 }, new[] { dim - 4, 3 }, new[] { 3, dim - 4 } };
        foreach (int[] a in angoli)
            for (int dy = -4; dy <= 4; dy++)
                for (int dx = -4; dx <= 4; dx++)
                {
                    // The ring is the distance from the finder's centre. Rings 2 (inner white) and
                    // 4 (separator) are light. Parts that fall outside the grid are skipped.
                    int anello = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    int xx = a[0] + dx, yy = a[1] + dy;
                    if (xx < 0 || xx >= dim || yy < 0 || yy >= dim) continue;
                    disegna(xx, yy, anello != 2 && anello != 4);
                }

        // Pattern di allineamento (dalla versione 2)
        if (versione >= 2)
        {
            int c = glocentrialline[versione];
            for (int dy = -2; dy <= 2; dy++)
                for (int dx = -2; dx <= 2; dx++)
                    disegna(c + dx, c + dy, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
        }

        // Informazioni sul formato: livello L (01) + pattern 000 = 0x0008, poi mascheramento BCH
        int dati = 0b01000;
        int poli = dati << 10;
        // This is the BCH remainder of the 5 format bits using the generator 0b10100110111. The
        // fixed XOR mask then keeps the format word from being all zeros.
        for (int i = 14; i >= 10; i--)
            if ((poli >> i & 1) != 0) poli ^= 0b10100110111 << (i - 10);
        int formato = ((dati << 10) | poli) ^ 0b101010000010010;

        Func<int, bool> bitFormato = n => ((formato >> n) & 1) != 0;
        for (int i = 0; i <= 5; i++) disegna(8, i, bitFormato(i));
        disegna(8, 7, bitFormato(6));
        disegna(8, 8, bitFormato(7));
        disegna(7, 8, bitFormato(8));
        for (int i = 9; i < 15; i++) disegna(14 - i, 8, bitFormato(i));
        for (int i = 0; i < 8; i++) disegna(dim - 1 - i, 8, bitFormato(i));
        for (int i = 8; i < 15; i++) disegna(8, dim - 15 + i, bitFormato(i));
        disegna(8, dim - 8, true);   // modulo sempre scuro

        // Posizionamento dei dati: colonne affiancate da destra a sinistra, a zigzag
        int indice = 0;
        for (int giro = dim - 1; giro >= 1; giro -= 2)
        {
            // Column 6 holds the vertical timing pattern, so the scan jumps from the pair 7-8 to
            // the pair 4-5.
            if (giro == 6) giro = 5;
            for (int va = 0; va < dim; va++)
                for (int off = 0; off < 2; off++)
                {
                    int cx = giro - off;
                    // The direction alternates per pair of columns: upward on the first pair from
                    // the right, downward on the next.
                    int cy = ((giro + 1) & 2) == 0 ? dim - 1 - va : va;
                    if (funzione[cy, cx]) continue;
                    // Leftover modules after the last data bit stay light. They are still inverted
                    // by the mask below.
                    if (indice < finale.Count * 8)
                    {
                        moduli[cy, cx] = ((finale[indice >> 3] >> (7 - (indice & 7))) & 1) != 0;
                        indice++;
                    }
                }
        }

        // Maschera 0 (quadrati alternati), esclusa dalla funzione dei moduli
        for (int y = 0; y < dim; y++)
            for (int x = 0; x < dim; x++)
                if (!funzione[y, x] && (x + y) % 2 == 0) moduli[y, x] = !moduli[y, x];

        return moduli;
    }

    // Restituisce la bitmap del QR, ridimensionata entro latomassimo; null se il testo e' troppo lungo.
    public static Bitmap? immaginefnz(string testo, int latomassimo)
    {
        bool[,]? moduli = generafnz(testo);
        if (moduli == null) return null;

        const int margine = 4;   // zona di silenzio attorno al codice, come da standard
        int dim = moduli.GetLength(0);
        int totale = dim + margine * 2;
        // The scale is an integer, so modules stay sharp. Version 1 with latomassimo 200: total
        // 29, scale 6, image 174 px. It is never below 1, even if this exceeds latomassimo.
        int scala = Math.Max(1, latomassimo / totale);

        Bitmap bmp = new Bitmap(totale * scala, totale * scala);
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            for (int y = 0; y < dim; y++)
                for (int x = 0; x < dim; x++)
                    if (moduli[y, x])
                        g.FillRectangle(Brushes.Black, (x + margine) * scala, (y + margine) * scala, scala, scala);
        }
        return bmp;
    }
}
