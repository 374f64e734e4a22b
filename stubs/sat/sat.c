/*
 * Stand-in para a biblioteca do dispositivo SAT (SAT.dll), que é do Windows e precisa do
 * dispositivo ligado: não é o SAT. Cada função responde "numeroSessao|codigo|mensagem" para a
 * sessão recebida, numa string UTF-8 terminada em zero que esta biblioteca guarda.
 * Compilada pelo build com gcc em libsat.so (ver sat.targets).
 */
#include <stdio.h>

static char resposta[256];

static const char *responder(int numeroSessao, const char *codigo, const char *mensagem)
{
    snprintf(resposta, sizeof resposta, "%06d|%s|%s", numeroSessao, codigo, mensagem);
    return resposta;
}

const char *AtivarSAT(int numeroSessao, int subComando, const char *codigoDeAtivacao, const char *cnpj, int cUF)
{
    return responder(numeroSessao, "04000", "Ativado corretamente");
}

const char *ComunicarCertificadoICPBRASIL(int numeroSessao, const char *codigoDeAtivacao, const char *certificado)
{
    return responder(numeroSessao, "05000", "Certificado transmitido com sucesso");
}

const char *EnviarDadosVenda(int numeroSessao, const char *codigoDeAtivacao, const char *dadosVenda)
{
    return responder(numeroSessao, "06000", "Emitido com sucesso");
}

const char *CancelarUltimaVenda(int numeroSessao, const char *codigoDeAtivacao, const char *chave, const char *dadosCancelamento)
{
    return responder(numeroSessao, "07000", "Cupom cancelado com sucesso");
}

const char *ConsultarSAT(int numeroSessao)
{
    return responder(numeroSessao, "08000", "SAT em operação");
}

const char *TesteFimAFim(int numeroSessao, const char *codigoDeAtivacao, const char *dadosVenda)
{
    return responder(numeroSessao, "09000", "Emitido com sucesso");
}

const char *ConsultarStatusOperacional(int numeroSessao, const char *codigoDeAtivacao)
{
    return responder(numeroSessao, "10000", "Resposta com sucesso");
}

const char *ConsultarNumeroSessao(int numeroSessao, const char *codigoDeAtivacao, int cNumeroDeSessao)
{
    return responder(numeroSessao, "11000", "Sessão consultada");
}

const char *ConfigurarInterfaceDeRede(int numeroSessao, const char *codigoDeAtivacao, const char *dadosConfiguracao)
{
    return responder(numeroSessao, "12000", "Rede configurada com sucesso");
}

const char *AssociarAssinatura(int numeroSessao, const char *codigoDeAtivacao, const char *CNPJvalue, const char *assinaturaCNPJs)
{
    return responder(numeroSessao, "13000", "Assinatura do AC registrada");
}

const char *AtualizarSoftwareSAT(int numeroSessao, const char *codigoDeAtivacao)
{
    return responder(numeroSessao, "14000", "Software atualizado com sucesso");
}

const char *ExtrairLogs(int numeroSessao, const char *codigoDeAtivacao)
{
    return responder(numeroSessao, "15000", "Transferência completa");
}

const char *BloquearSAT(int numeroSessao, const char *codigoDeAtivacao)
{
    return responder(numeroSessao, "16000", "Equipamento SAT bloqueado com sucesso");
}

const char *DesbloquearSAT(int numeroSessao, const char *codigoDeAtivacao)
{
    return responder(numeroSessao, "17000", "Equipamento SAT desbloqueado com sucesso");
}

const char *TrocarCodigoDeAtivacao(int numeroSessao, const char *codigoDeAtivacao, int opcao, const char *novoCodigo, const char *confNovoCodigo)
{
    return responder(numeroSessao, "18000", "Código de ativação alterado com sucesso");
}
