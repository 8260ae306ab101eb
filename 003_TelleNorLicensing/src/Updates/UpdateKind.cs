namespace TelleNor.Licensing.Updates
{
    /// <summary>Tipo de aviso de atualização; None é o padrão de UpdateNotice.None.</summary>
    public enum UpdateKind
    {
        None,
        Download,
        /// <summary>A release saiu depois de updates_until: a licença perpétua precisa renovar.</summary>
        RenewalBlocked,
    }
}
