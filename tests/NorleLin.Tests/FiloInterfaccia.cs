using System.Collections.Concurrent;

namespace NorleLin.Tests;

// Aiuto delle prove: un solo filo dell'interfaccia per tutte le prove (sotto Mono il contesto di
// sincronizzazione di Windows Forms resta legato al primo filo che lo crea). Ogni prova ci fa
// girare il proprio contesto con Application.Run, come Program.cs.
internal sealed class FiloInterfaccia : IDisposable
{
    private static readonly BlockingCollection<FiloInterfaccia> glocoda = new();
    private static SynchronizationContext glosincronia = null!;
    private static readonly Lazy<bool> glofilo = new(avviafilofnz);

    private readonly Func<ApplicationContext>? glocrea;
    private readonly ManualResetEventSlim glopronto = new();
    private readonly ManualResetEventSlim glofinito = new();
    private Exception? gloerrore;
    public ApplicationContext Contesto = null!;

    public FiloInterfaccia(Func<ApplicationContext>? crea = null)
    {
        _ = glofilo.Value;
        glocrea = crea;
        glocoda.Add(this);
        glopronto.Wait();
        if (gloerrore != null) throw new InvalidOperationException("Contesto non creato", gloerrore);
    }

    private static bool avviafilofnz()
    {
        using var pronto = new ManualResetEventSlim();
        var filo = new Thread(() =>
        {
            var ancora = new Control();
            ancora.CreateControl();
            glosincronia = SynchronizationContext.Current!;
            pronto.Set();
            foreach (FiloInterfaccia prova in glocoda.GetConsumingEnumerable())
            {
                // Come nel programma, il contesto nasce con la sincronizzazione di Windows Forms.
                SynchronizationContext.SetSynchronizationContext(glosincronia);
                try { prova.Contesto = prova.glocrea == null ? new ApplicationContext() : prova.glocrea(); }
                catch (Exception ecc) { prova.gloerrore = ecc; }
                prova.glopronto.Set();
                if (prova.gloerrore == null)
                {
                    try { Application.Run(prova.Contesto); } catch (Exception ecc) { prova.gloerrore = ecc; }
                    // Un ciclo finito da Application.Exit lascia il contesto aperto: lo si chiude
                    // qui, perche' le prove seguenti girano sullo stesso filo.
                    try { prova.Contesto.ExitThread(); } catch (Exception) { }
                }
                prova.glofinito.Set();
            }
        });
        filo.SetApartmentState(ApartmentState.STA);
        filo.IsBackground = true;
        filo.Start();
        pronto.Wait();
        return true;
    }

    // Vero quando il ciclo dei messaggi di questo contesto e' finito (il programma e' uscito).
    public bool Finito => glofinito.IsSet;

    // Esegue sul filo dell'interfaccia e restituisce il risultato (anche durante una finestra modale).
    public T esegui<T>(Func<T> azione)
    {
        T risultato = default!;
        Exception? errore = null;
        glosincronia.Send(_ => { try { risultato = azione(); } catch (Exception ecc) { errore = ecc; } }, null);
        if (errore != null) throw new InvalidOperationException("Errore sul filo dell'interfaccia", errore);
        return risultato;
    }

    public void esegui(Action azione) => esegui(() => { azione(); return 0; });

    // Avvia senza attendere: per le azioni che aprono finestre modali.
    public void avvia(Action azione) => glosincronia.Post(_ => azione(), null);

    // Attende che la condizione, letta sul filo dell'interfaccia, diventi vera.
    public void aspetta(Func<bool> condizione, string cosa, int secondi = 20)
    {
        DateTime fine = DateTime.UtcNow.AddSeconds(secondi);
        while (!esegui(condizione))
        {
            if (DateTime.UtcNow > fine)
                throw new TimeoutException("Non avvenuto: " + cosa + " (voci: " + string.Join(", ", ContestoAppunti.glovalori.Select(v => v.Dati.Length > 20 ? v.Id : v.Dati)) + ")");
            Thread.Sleep(50);
        }
    }

    // La finestra visibile con quel titolo, se c'e'.
    public Form? finestra(string titolo) => esegui(() =>
        Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == titolo));

    public Form aspettafinestra(string titolo)
    {
        aspetta(() => finestra(titolo) != null, "finestra " + titolo);
        return finestra(titolo)!;
    }

    public void Dispose()
    {
        // Una finestra modale ancora aperta si prende il messaggio di uscita: si riprova.
        for (int tentativo = 0; tentativo < 120 && !Finito; tentativo++)
        {
            try { esegui(() => Contesto.ExitThread()); } catch (Exception) { }
            glofinito.Wait(500);
        }
    }
}
