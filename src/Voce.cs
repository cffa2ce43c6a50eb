/*
 * Mutable record of one list entry; strings start empty except Tipo, which starts as "testo".
 */
namespace NorleLin;

// Voce dell'elenco degli appunti
internal class Voce
{
    public long Creato;
    public bool Inviato;
    public bool Extra;
    public string Id = "";
    public string Tipo = "testo";
    public string Dati = "";
    public string Mime = "";
    public string Cifrato = "";
}
