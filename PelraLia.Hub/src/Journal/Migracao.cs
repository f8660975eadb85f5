using Microsoft.Data.Sqlite;

namespace PelraLia.Hub.Journal;

/// <summary>Uma migração do banco local: uma versão, um nome e o SQL que sobe para ela.</summary>
internal sealed record Migracao(int Versao, string Nome, string Sql);

/// <summary>
/// As migrações do banco do hub, em ordem e imutáveis depois de publicadas (ADR-005 §4.2).
/// A versão 1 cria o journal (tentativa_tef, transicao_tef, decisao_do_gerente,
/// comando_sync), a identidade do hub (§4.8) e o contador persistente (§4.9).
/// </summary>
internal static class MigracoesDoJournal
{
    /// <summary>A tabela que registra as migrações aplicadas.</summary>
    public const string TabelaDeControle = @"create table if not exists migracao_do_journal (
  versao          integer primary key,
  nome            text not null,
  aplicada_em_utc text not null
) strict;";

    /// <summary>
    /// O que fica de cada tentativa que o hub anterior deixou ao ser trocado (ADR-005 §8.3,
    /// "Preservar o journal antigo como somente leitura…": sem isto, reparear sumiria com
    /// "o que aconteceu com aquela venda ontem" — os operation_ids do anterior ficariam sem
    /// consulta possível). É leitura do anterior, não a conexão dele: o que aconteceu naquele
    /// dia já está aí. Uma pasta, uma foto, uma vez: abrir o mesmo banco antigo de novo não
    /// empilha cópias.
    /// </summary>
    private const string V3 = @"create table hub_anterior (
  -- a pasta onde o journal do hub anterior ficou, na pasta de dados do Conector
  pasta           text primary key,
  -- nulo quando o journal do anterior nao abriu na troca (so o suporte confere)
  hub_id          text,
  journal_lido    integer not null check (journal_lido in (0, 1)),
  guardado_em_utc text not null
) strict;

create table registro_do_hub_anterior (
  operation_id      text primary key,
  pasta             text not null references hub_anterior (pasta),
  tipo              text not null check (tipo in ('SALE', 'CANCELLATION')),
  pagamento_id      text not null,
  valor             text,
  -- o estado da tentativa no hub anterior, com os valores do contrato
  estado            text not null,
  -- o primeiro comando dela sem ACK, e o estado dele; nulos quando todos tiveram ACK
  comando           text,
  estado_do_comando text,
  nsu               text,
  autorizacao       text,
  criada_em_utc     text not null
) strict;";
    /// <summary>
    /// V2 adds a nullable column, so the single identity row written before it stays valid without
    /// a default. Published entries are never edited; every schema change goes in as a new constant
    /// and a new entry at the end of Todas. VersaoAtual reads the last entry, so the list must stay
    /// in ascending version order.
    /// </summary>
    private const string V2 = "alter table identidade_do_hub add column loja_nome text;";

    /// <summary>
    /// V1 holds several invariants in the database itself. identidade_do_hub can hold only one row,
    /// because its id must be 1. The contador row 'local_sequence' starts at 0, and valor can never
    /// go negative. In tentativa_tef, tipo 'SALE' holds exactly when pagamento_id equals
    /// operation_id and venda_id is set, so a cancellation always points at another payment. The
    /// partial unique index lets only one open attempt exist per terminal_id. For example, with a
    /// terminal in 'STARTED', a second insert in 'CREATED' on that terminal fails. A second live
    /// cancellation of the same pagamento_id fails the same way. In decisao_do_gerente, 'ADOPT'
    /// requires nsu_adotado and 'GIVE_UP' forbids it. payload_hash must be exactly 64 characters.
    /// comando_sync keys on local_sequence, which orders commands, and later versions rebuild the
    /// open-attempt index (V4) rather than edit this text.
    /// </summary>
    private const string V1 = @"-- A identidade do hub (ADR-005 §4.8). Uma linha so; quem grava e o pareamento.
create table identidade_do_hub (
  id              integer primary key check (id = 1),
  hub_id          text not null,
  tenant_id       text not null,
  loja_id         text not null,
  fuso_da_loja    text not null,
  pareado_em_utc  text not null,
  revogado_em_utc text
) strict;

-- Contadores persistentes. A `local_sequence` (ADR-005 §4.9) nunca vem de um UUID
-- (§10.11 do plano): serve para ordenar e achar buraco, e nao e sequencia comercial
-- nem fiscal. Ela nunca volta, nem quando a retencao apaga comandos antigos.
create table contador (
  nome  text primary key,
  valor integer not null check (valor >= 0)
) strict;
insert into contador (nome, valor) values ('local_sequence', 0);

-- A tentativa TEF: uma venda ou um cancelamento (ADR-005 §4.1; ADR-029 §4.4).
-- O `operation_id` nasce no hub (UUIDv7). Na venda, ele e o id do pagamento na nuvem; no
-- cancelamento, o `pagamento_id` e o da venda TEF que ele cancela — que pode ja ter saido
-- deste journal pela retencao: por isso nao ha chave estrangeira ali.
create table tentativa_tef (
  operation_id              text primary key,
  tipo                      text not null check (tipo in ('SALE', 'CANCELLATION')),
  pagamento_id              text not null,
  terminal_id               text not null,
  venda_id                  text,
  -- A chave do pedido do caixa (ADR-019) e o hash do pedido: mesma chave e mesmo
  -- hash e replay; mesma chave com outro hash e conflito.
  idempotency_key           text not null unique,
  payload_hash              text not null check (length(payload_hash) = 64),
  pedido                    text not null,
  device_operation_id       text not null unique,
  provedor                  text not null,
  -- Na venda, o pedido; no cancelamento, o valor original, que vem no ACK do iniciar.
  valor                     text,
  forma                     text check (forma in ('DEBIT', 'CREDIT', 'CREDIT_INSTALLMENTS')),
  parcelas                  integer check (parcelas between 2 and 99),
  financiamento             text check (financiamento in ('MERCHANT', 'ISSUER')),
  autorizacao_do_gerente_id text,
  original_nsu              text,
  original_data_hora        text,
  impressora                text,
  largura_do_papel_mm       integer,
  estado                    text not null check (estado in (
                              'CREATED', 'REFUSED', 'STARTED', 'AWAITING_CUSTOMER',
                              'AUTHORIZED_PENDING_COMMIT', 'CONFIRMING', 'CONFIRMED', 'DENIED',
                              'CANCELLED', 'FAILED_NO_EFFECT', 'UNKNOWN', 'REVERSED', 'ABANDONED')),
  motivo                    text,
  recusa_codigo             text,
  recusa_mensagem           text,
  falha_codigo              text,
  falha_mensagem            text,
  -- Os campos permitidos do resultado (ADR-029 §4.3/§4.8): nunca o envelope inteiro.
  registro                  text,
  resultado_hash            text,
  -- O que o agente entregou DEPOIS de o hub marcar o desconhecido sem ouvi-lo (o agente
  -- fora na partida, ou ainda sem desfecho na recuperacao): o desfecho, os campos permitidos
  -- e a falha. Nao muda o estado — so o gerente tira um desconhecido do lugar —, e fica
  -- como evidencia para a decisao dele (ADR-029 §4.5).
  evidencia_do_agente       text,
  ack_ao_agente_em_utc      text,
  via_do_cliente_trabalho   text,
  via_do_cliente            text check (via_do_cliente in ('ENTREGUE', 'FALHOU')),
  criada_em_utc             text not null,
  atualizada_em_utc         text not null,
  check ((tipo = 'SALE') = (pagamento_id = operation_id)),
  check ((tipo = 'SALE') = (venda_id is not null))
) strict;

-- UMA OPERACAO POR VEZ EM CADA CAIXA (ADR-029 §1 e §4.4), garantida pelo proprio banco:
-- o `ultimo_retorno` do Elgin TEF Hub so guarda a ultima interacao, e uma operacao nova
-- apagaria o rastro da anterior. O desconhecido sem decisao do gerente conta como aberto.
create unique index tentativa_tef_uma_em_aberto_por_caixa
  on tentativa_tef (terminal_id)
  where estado in ('CREATED', 'STARTED', 'AWAITING_CUSTOMER', 'AUTHORIZED_PENDING_COMMIT', 'CONFIRMING', 'UNKNOWN');

-- Um cancelamento valido por pagamento TEF. O recusado, o negado e o que nao chegou ao
-- pinpad nao contam.
create unique index tentativa_tef_um_cancelamento_por_pagamento
  on tentativa_tef (pagamento_id)
  where tipo = 'CANCELLATION' and estado not in ('REFUSED', 'DENIED', 'CANCELLED', 'FAILED_NO_EFFECT', 'ABANDONED');

-- Cada transicao, com o instante UTC, o horario local, o fuso IANA e a origem do
-- relogio (ADR-005 §4.11). So INSERT: a historia nao se reescreve.
create table transicao_tef (
  id                integer primary key,
  operation_id      text not null references tentativa_tef (operation_id),
  de                text,
  para              text not null,
  motivo            text,
  em_utc            text not null,
  em_local          text not null,
  fuso              text not null,
  origem_do_relogio text not null,
  desvio_ms         integer
) strict;
create index transicao_tef_por_operacao on transicao_tef (operation_id, id);

-- A decisao do gerente sobre um TEF desconhecido: adotar (com o NSU do portal da Elgin)
-- ou desistir (ADR-029 §4.5). Nunca se cobra de novo as cegas.
create table decisao_do_gerente (
  operation_id         text primary key references tentativa_tef (operation_id),
  decisao              text not null check (decisao in ('ADOPT', 'GIVE_UP')),
  motivo               text not null,
  nsu_adotado          text,
  autorizacao_adotada  text,
  autorizacao_id       text not null,
  idempotency_key      text not null unique,
  payload_hash         text not null,
  decidida_em_utc      text not null,
  check ((decisao = 'ADOPT') = (nsu_adotado is not null))
) strict;

-- Os comandos de sincronizacao (ADR-005 §4.9; maquina do §6.10 do plano). O envelope
-- e guardado INTEIRO e reenviado igual: e isso que faz de toda repeticao um replay.
create table comando_sync (
  local_sequence        integer primary key,
  operation_id          text not null references tentativa_tef (operation_id),
  operation_type        text not null,
  idempotency_key       text not null unique,
  payload_hash          text not null check (length(payload_hash) = 64),
  envelope              text not null,
  estado                text not null check (estado in (
                          'LOCAL_PENDING', 'SENDING', 'ACKNOWLEDGED',
                          'RETRYING', 'CONFLICT_REVIEW', 'DEAD')),
  tentativas            integer not null default 0,
  proxima_tentativa_utc text,
  ultimo_erro_codigo    text,
  ultimo_erro           text,
  -- A resposta 200 da nuvem (o resultado guardado sob a chave), sem a hora do servidor.
  resposta              text,
  status_do_ack         text check (status_do_ack in ('applied', 'replayed')),
  criado_em_utc         text not null,
  ack_em_utc            text
) strict;
create index comando_sync_por_operacao on comando_sync (operation_id, local_sequence);";

    /// <summary>
    /// As recusas da nuvem (ADR-005 §4.7.5): a tentativa ganha a marca de conferir pela nuvem,
    /// o desconhecido assim marcado deixa de ocupar o caixa, e cada decisão do gerente que a
    /// nuvem recusou fica guardada com o comando mandado e o motivo da recusa.
    /// </summary>
    private const string V4 = @"alter table tentativa_tef add column conferir_pela_nuvem text;

drop index tentativa_tef_uma_em_aberto_por_caixa;
create unique index tentativa_tef_uma_em_aberto_por_caixa
  on tentativa_tef (terminal_id)
  where estado in ('CREATED', 'STARTED', 'AWAITING_CUSTOMER', 'AUTHORIZED_PENDING_COMMIT', 'CONFIRMING')
     or (estado = 'UNKNOWN' and conferir_pela_nuvem is null);

create table decisao_recusada (
  id                  integer primary key,
  operation_id        text not null references tentativa_tef (operation_id),
  decisao             text not null check (decisao in ('ADOPT', 'GIVE_UP')),
  motivo              text not null,
  nsu_adotado         text,
  autorizacao_adotada text,
  autorizacao_id      text not null,
  idempotency_key     text not null,
  payload_hash        text not null,
  decidida_em_utc     text not null,
  -- o comando que a nuvem recusou, como foi mandado
  envelope            text not null,
  recusa_codigo       text not null,
  recusa_mensagem     text not null,
  recusada_em_utc     text not null
) strict;
create index decisao_recusada_por_operacao on decisao_recusada (operation_id, id);
create index decisao_recusada_por_chave on decisao_recusada (idempotency_key);";

    /// <summary>
    /// O cartão da adoção vai junto com o NSU (ADR-005 §4.11: "confirmado com o cartão"):
    /// credenciadora, bandeira, forma, parcelas, financiamento e a data e hora local. A forma
    /// e o financiamento repetem as regras da tabela da tentativa, aceitando nulo.
    /// </summary>
    private const string V5 = @"alter table decisao_do_gerente add column cnpj_credenciadora text;
alter table decisao_do_gerente add column bandeira_nome text;
alter table decisao_do_gerente add column forma text check (forma is null or forma in ('DEBIT', 'CREDIT', 'CREDIT_INSTALLMENTS'));
alter table decisao_do_gerente add column parcelas integer;
alter table decisao_do_gerente add column financiamento text check (financiamento is null or financiamento in ('MERCHANT', 'ISSUER'));
alter table decisao_do_gerente add column data_hora_local text;";

    /// <summary>A versão mais nova: a última da lista.</summary>
    public static int VersaoAtual => Todas[^1].Versao;

    /// <summary>Todas, em ordem.</summary>
    public static readonly IReadOnlyList<Migracao> Todas =
    [
        new(1, "tentativa_tef_e_sincronizacao", V1),
        new(2, "nome_da_loja_na_identidade", V2),
        new(3, "registros_do_hub_anterior", V3),
        new(4, "recusas_da_nuvem", V4),
        new(5, "cartao_da_adocao_do_gerente", V5),
    ];
}
