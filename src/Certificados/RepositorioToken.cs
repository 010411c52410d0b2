using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace SyteVia.Assinador.Certificados;

/// <summary>
/// Token ou cartão (A3), via PKCS#11. Carrega o driver do fornecedor, abre sessão,
/// pede o PIN, lista os certificados com chave privada e assina pelo hardware.
/// </summary>
public sealed class RepositorioToken : IDisposable
{
    private IPkcs11Library? _library;
    private ISession? _session;

    private const string MensagemDriverAusente =
        "Não encontramos o driver do seu token neste computador. Instale o programa do fabricante (no GD StarSign, o \"StarSign Crypto USB Token\") e tente de novo.";

    private readonly Pkcs11InteropFactories _factories = new();

    public string? CaminhoDriver { get; private set; }
    public bool TemSessao => _session != null;
    public bool Autenticado { get; private set; }

    /// <summary>
    /// Carrega o driver, abre sessão no primeiro slot com certificados, faz login e lista os
    /// certificados com chave privada. Levanta <see cref="TokenException"/> com texto que
    /// o usuário lê.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public List<CertificadoItem> Abrir(string? caminhoDriver, string pin)
    {
        // Any earlier session and library are released first, so each call starts from a newly
        // loaded driver.
        Fechar();

        var caminho = caminhoDriver ?? LocalizadorDeDriver.Encontrar()
            ?? throw new TokenException(MensagemDriverAusente);
        CaminhoDriver = caminho;

        _library = CarregarBiblioteca(caminho);

        var slots = _library.GetSlotList(SlotsType.WithTokenPresent);
        if (slots.Count == 0)
            throw new TokenException("Nenhum token ou cartão foi encontrado. Conecte o dispositivo e tente de novo.");

        Exception? ultimoErro = null;
        foreach (var slot in slots)
        {
            ISession? sessao = null;
            try
            {
                // Read-only is enough here: login, listing and signing need no writes to the
                // token.
                sessao = slot.OpenSession(SessionType.ReadOnly);

                try
                {
                    // A wrong or locked PIN stops the whole search at once instead of trying the
                    // same PIN on the next slot, since every failed attempt counts toward
                    // blocking.
                    sessao.Login(CKU.CKU_USER, pin);
                    Autenticado = true;
                }
                catch (Pkcs11Exception e) when (e.RV == CKR.CKR_PIN_INCORRECT)
                {
                    sessao.CloseSession();
                    throw new TokenException(
                        "Senha (PIN) incorreta. Atenção: errar várias vezes pode bloquear o token.", e);
                }
                catch (Pkcs11Exception e) when (e.RV == CKR.CKR_PIN_LOCKED)
                {
                    sessao.CloseSession();
                    throw new TokenException(
                        "O token está bloqueado por erros de senha. Desbloqueie pelo programa do fabricante.", e);
                }
                catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
                {
                    Autenticado = true;
                }

                var itens = Listar(sessao);
                // A slot with no usable certificate is logged out and closed, so only the chosen
                // slot is left with a session.
                if (itens.Count == 0)
                {
                    // Errou de slot. Entrou (ou já estava dentro) e não há chave ali.
                    sessao.Logout();
                    Autenticado = false;
                    sessao.CloseSession();
                    continue;
                }

                _session = sessao;
                Autenticado = true;
                return itens;
            }
            catch (TokenException)
            {
                // TokenException is rethrown so the PIN messages reach the user; the catch below
                // would otherwise swallow them and move on to the next slot.
                throw;
            }
            catch (Exception e)
            {
                try { sessao?.CloseSession(); } catch { /* sessão já caída */ }
                // Other failures only move on to the next slot. The last one is kept as the inner
                // exception of the final error.
                ultimoErro = e;
            }
        }

        throw new TokenException(
            "Não encontramos nenhum certificado no token. Verifique se o dispositivo correto está conectado.",
            ultimoErro);
    }

    // Abre o token e lista, sem pedir PIN. Se o middleware estiver logado num slot, achamos
    // lá. Se não, `Entrar` faz o login depois. Devolve lista vazia quando os certificados
    // exigem o PIN para aparecer.
    [MethodImpl(MethodImplOptions.Synchronized)]
    public List<CertificadoItem> AbrirSemPin(string? caminhoDriver)
    {
        Fechar();

        var caminho = caminhoDriver ?? LocalizadorDeDriver.Encontrar()
            ?? throw new TokenException(MensagemDriverAusente);
        CaminhoDriver = caminho;

        _library = CarregarBiblioteca(caminho);

        var slots = _library.GetSlotList(SlotsType.WithTokenPresent);
        if (slots.Count == 0)
            throw new TokenException("Nenhum token ou cartão foi encontrado. Conecte o dispositivo e tente de novo.");

        Exception? ultimoErro = null;
        var sessoesAbertas = new List<ISession>();
        foreach (var slot in slots)
        {
            ISession? sessao = null;
            try
            {
                sessao = slot.OpenSession(SessionType.ReadOnly);
                // Every opened session is tracked so the ones that are not used can be closed
                // later.
                sessoesAbertas.Add(sessao);
                var itens = Listar(sessao);
                if (itens.Count > 0)
                {
                    // Achou em um slot; fecha as demais (que estavam vazias).
                    foreach (var outra in sessoesAbertas)
                    {
                        if (!ReferenceEquals(outra, sessao))
                        {
                            try { outra.CloseSession(); } catch { }
                        }
                    }
                    _session = sessao;
                    Autenticado = false;
                    return itens;
                }
            }
            catch (Exception e)
            {
                ultimoErro = e;
            }
        }

        // Nenhum slot expôs certificados sem login. Fica com a primeira sessão aberta
        // (sem estar logada) pra `Entrar` conseguir fazer o Login depois.
        if (sessoesAbertas.Count > 0)
        {
            _session = sessoesAbertas[0];
            foreach (var extra in sessoesAbertas.Skip(1))
            {
                try { extra.CloseSession(); } catch { }
            }
            Autenticado = false;
            return new List<CertificadoItem>();
        }

        throw new TokenException(
            "Não foi possível conversar com o token. Reconecte o dispositivo e tente de novo.",
            ultimoErro);
    }

    // Faz Login na sessão atual (do AbrirSemPin). CKR_USER_ALREADY_LOGGED_IN conta como entrada.
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Entrar(string pin)
    {
        if (_session == null)
            throw new TokenException("O token não está conectado. Conecte o dispositivo e clique em \"Procurar no token (A3)\".");

        // A session that is already authenticated is not logged in again, so the PIN is not sent
        // twice.
        if (Autenticado) return;

        try
        {
            _session.Login(CKU.CKU_USER, pin);
            Autenticado = true;
        }
        catch (Pkcs11Exception e) when (e.RV == CKR.CKR_PIN_INCORRECT)
        {
            throw new TokenException(
                "Senha (PIN) incorreta. Atenção: errar várias vezes pode bloquear o token.", e);
        }
        catch (Pkcs11Exception e) when (e.RV == CKR.CKR_PIN_LOCKED)
        {
            throw new TokenException(
                "O token está bloqueado por erros de senha. Desbloqueie pelo programa do fabricante.", e);
        }
        catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_ALREADY_LOGGED_IN)
        {
            Autenticado = true;
        }
        catch (Pkcs11Exception e) when (e.RV == CKR.CKR_DEVICE_REMOVED || e.RV == CKR.CKR_TOKEN_NOT_PRESENT)
        {
            throw new TokenException("O token foi removido. Reconecte o dispositivo e tente de novo.", e);
        }
        catch (Pkcs11Exception e)
        {
            throw new TokenException(
                $"Não foi possível entrar no token ({e.RV}). Reconecte o dispositivo e tente de novo.", e);
        }
    }

    // Lista o que estiver na sessão atual, sem re-decidir sessão. Usado depois de `Entrar`.
    [MethodImpl(MethodImplOptions.Synchronized)]
    public List<CertificadoItem> ListarAtuais()
    {
        if (_session == null)
            throw new TokenException("O token não está conectado. Conecte o dispositivo e clique em \"Procurar no token (A3)\".");
        return Listar(_session);
    }

    private IPkcs11Library CarregarBiblioteca(string caminho)
    {
        try
        {
            // The library is loaded as multithreaded; calls on this object are still serialized by
            // the Synchronized methods.
            return _factories.Pkcs11LibraryFactory.LoadPkcs11Library(_factories, caminho, AppType.MultiThreaded);
        }
        catch (Exception e)
        {
            throw new TokenException(
                $"Não foi possível carregar o driver do token ({Path.GetFileName(caminho)}).", e);
        }
    }

    private List<CertificadoItem> Listar(ISession sessao)
    {
        var itens = new List<CertificadoItem>();

        // Certificados do slot.
        var filtro = new List<IObjectAttribute>
        {
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)
        };

        foreach (var handle in sessao.FindAllObjects(filtro))
        {
            byte[] valor, id;
            try
            {
                // CKA_VALUE and CKA_ID come back in the order requested, so indexes 0 and 1 match.
                var atributos = sessao.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                valor = atributos[0].GetValueAsByteArray();
                id = atributos[1].GetValueAsByteArray();
            }
            catch { continue; /* certificado ilegível, pulo */ }

            X509Certificate2 cert;
            try { cert = new X509Certificate2(valor); }
            catch { continue; }

            // Expired or non-RSA certificates never appear in the list from the token, so those
            // tags in CertificadoItem will not show for them.
            if (DateTime.Now > cert.NotAfter) continue;               // inútil até para mostrar
            if (cert.GetKeyAlgorithm() != "1.2.840.113549.1.1.1") continue; // o padrão do governo é RSA

            // A chave privada do certificado é a que tem o mesmo CKA_ID.
            var chave = EncontrarChavePrivada(sessao, id);
            if (chave == null) continue;                              // certificado sem chave aqui

            itens.Add(new CertificadoItem
            {
                Origem = Origem.A3,
                Certificado = cert,
                Cadeia = RepositorioWindows.MontarCadeia(cert),
                Assinador = new AssinadorToken(this, chave)
            });
        }
        return itens;
    }

    private IObjectHandle? EncontrarChavePrivada(ISession sessao, byte[] id)
    {
        var filtro = new List<IObjectAttribute>
        {
            _factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY),
            _factories.ObjectAttributeFactory.Create(CKA.CKA_ID, id)
        };
        try
        {
            // When several keys share the ID, the first one found is used.
            return sessao.FindAllObjects(filtro).FirstOrDefault();
        }
        catch
        {
            return null;   // chave sem CKA_ID ou middleware recusando
        }
    }

    /// <summary>
    /// Assina o hash no token com CKM_RSA_PKCS e o DigestInfo de SHA-256 montado aqui.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    internal byte[] Assinar(IObjectHandle chave, byte[] hashSha256)
    {
        if (_session == null)
            throw new TokenException("A conexão com o token foi encerrada. Tente assinar de novo.");

        // CKM_RSA_PKCS only pads the data, so the SHA-256 DigestInfo prefix has to be added here.
        // The result is 19 + 32 = 51 bytes for a 32-byte hash. The hash length is not checked.
        var digestInfo = new byte[DigestInfoSha256.Length + hashSha256.Length];
        Buffer.BlockCopy(DigestInfoSha256, 0, digestInfo, 0, DigestInfoSha256.Length);
        Buffer.BlockCopy(hashSha256, 0, digestInfo, DigestInfoSha256.Length, hashSha256.Length);

        using var mecanismo = _factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS);
        try
        {
            return _session.Sign(mecanismo, chave, digestInfo);
        }
        catch (Pkcs11Exception e) when (e.RV == CKR.CKR_DEVICE_REMOVED)
        {
            throw new TokenException("O token foi removido durante a assinatura. Reconecte e tente de novo.", e);
        }
        catch (Pkcs11Exception e) when (e.RV == CKR.CKR_USER_NOT_LOGGED_IN)
        {
            throw new TokenException(
                "A sessão com o token expirou. Clique em \"Assinar documento\" de novo e digite o PIN quando pedirmos.", e);
        }
        catch (Pkcs11Exception e)
        {
            throw new TokenException($"O token recusou a assinatura ({e.RV}).", e);
        }
    }

    private static readonly byte[] DigestInfoSha256 = Convert.FromHexString("3031300d060960864801650304020105000420");

    // Deixar sessão/PIN aberto à toa deixa o token travado para quem precisar depois.
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void Fechar()
    {
        // Logout comes before CloseSession; both are attempted even if the token is already gone,
        // so the state is always reset.
        try { _session?.Logout(); } catch { /* não estava logado */ }
        try { _session?.CloseSession(); } catch { /* já caiu o token */ }
        _session = null;
        Autenticado = false;

        // The library is unloaded last, after its session is closed.
        try { _library?.Dispose(); } catch { }
        _library = null;
    }

    public void Dispose() => Fechar();
}

/// <summary>Assina pelo token, com a chave privada achada na listagem.</summary>
internal sealed class AssinadorToken : IAssinadorDeHash
{
    private readonly RepositorioToken _repositorio;
    private readonly IObjectHandle _chave;

    public AssinadorToken(RepositorioToken repositorio, IObjectHandle chave)
    {
        _repositorio = repositorio;
        _chave = chave;
    }

    public byte[] AssinarHash(byte[] hashSha256) => _repositorio.Assinar(_chave, hashSha256);
}
