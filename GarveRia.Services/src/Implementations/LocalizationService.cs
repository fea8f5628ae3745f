/*
 * Translates Spanish interface text into English, French or Portuguese and keeps the process
 * culture in step with the chosen language. Callers pass either a short identifier, which
 * KeySources maps to its Spanish text, or the Spanish text itself. T resolves the identifier,
 * looks the Spanish text up in Phrases and picks the field for CurrentLanguage, falling back to
 * Spanish when nothing matches. TryTranslate runs the same lookup but also reports whether the
 * text is known. SetLanguage is the only path that changes CurrentLanguage: it normalizes the
 * code, applies the culture, and raises LanguageChanged only on a real change so listeners can
 * re-read their texts.
 */
using System.Globalization;

using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

/// <summary>
/// Traduce la shell y los módulos de uso diario sin exigir que cada ViewModel
/// duplique textos.
/// </summary>
public sealed class LocalizationService : ILocalizationService
{
    /// <summary>
    /// Raised by SetLanguage after CurrentLanguage and the thread cultures have already been
    /// updated, so a handler that calls T inside the event gets text in the new language. It fires
    /// only when the normalized code differs from the previous one. Calling SetLanguage again with
    /// the same language, or with a code that normalizes to it (for example "en-GB" while on "en"),
    /// raises nothing. The sender is this service and the arguments are always EventArgs.Empty.
    /// </summary>
    public event EventHandler? LanguageChanged;

    /// <summary>
    /// Holds one of the four normalized codes "es", "en", "fr" or "pt". The private setter is
    /// written only by SetLanguage, using the result of NormalizeLanguage. It starts as "es", which
    /// T treats as the source language and answers with untranslated text. This initial value does
    /// not touch the thread cultures; those change only once SetLanguage runs.
    /// </summary>
    public string CurrentLanguage { get; private set; } = "es";

    /// <summary>
    /// Holds the three target-language renderings of one Spanish phrase. There is no Spanish member
    /// because the Spanish text is the key in Phrases. That key is also what T returns for "es" or
    /// when no entry exists.
    /// </summary>
    private sealed record Translation(string English, string French, string Portuguese);

    /// <summary>
    /// Maps short, case-sensitive identifiers such as "Dashboard" to Spanish text that also serves
    /// as a key in Phrases, so callers may pass either the identifier or the Spanish string. T and
    /// TryTranslate check this table first; for example "Dashboard" becomes "Inicio", which then
    /// resolves through Phrases. Each Spanish value here has a matching Phrases key, so an
    /// identifier always reaches a translation. Lookup is ordinal, so lower-case "dashboard" is not
    /// found and is treated as literal Spanish text instead.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> KeySources =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Dashboard"] = "Inicio",
            ["Students"] = "Estudiantes",
            ["Careers"] = "Carreras",
            ["Subjects"] = "Materias",
            ["Enrollment"] = "Inscripciones",
            ["Credits"] = "Créditos",
            ["Payments"] = "Pagos",
            ["Cash"] = "Caja",
            ["Reports"] = "Reportes",
            ["Settings"] = "Ajustes",
            ["Security"] = "Seguridad",
            ["Welcome"] = "Bienvenido",
            ["Search"] = "Buscar",
            ["Language"] = "Idioma",
            ["Theme"] = "Tema",
            ["Font"] = "Tipografía",
            ["PrimaryColor"] = "Color principal",
            ["Save"] = "Guardar",
            ["ActiveStudents"] = "Estudiantes activos",
            ["RegisteredSubjects"] = "Materias inscritas",
            ["RegisteredCredits"] = "Créditos inscritos",
            ["Collected"] = "Total cobrado",
            ["PendingBalance"] = "Balance pendiente",
            ["StudentsWithDebt"] = "Estudiantes con deuda",
            ["PaymentsToday"] = "Pagos del día",
            ["TopSubject"] = "Materia más inscrita"
        };

    /// <summary>
    /// Maps each Spanish source text, exactly as shown on screen, to its English, French and
    /// Portuguese forms. Keys are compared ordinally, so case, accents, emoji prefixes, the three
    /// spaces after icons in navigation labels, trailing periods and embedded "\n" breaks must all
    /// match the caller's string. The four-bullet block near the end is a separate key from the
    /// single bullet lines. Because the initializer uses indexer assignment, a repeated key would
    /// silently overwrite the earlier entry instead of throwing. Text not found here is returned in
    /// Spanish by T.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Translation> Phrases =
        new Dictionary<string, Translation>(StringComparer.Ordinal)
        {
            // Ajustes y preferencias pública.
            ["Ajustes"] = new("Settings", "Paramètres", "Configurações"),
            ["Personaliza la apariencia, el idioma y la licencia de tu GARVERIA."] = new(
                "Customize the appearance, language, and license of your GARVERIA.",
                "Personnalisez l’apparence, la langue et la licence de votre GARVERIA.",
                "Personalize a aparência, o idioma e a licença do seu GARVERIA."),
            ["Idioma"] = new("Language", "Langue", "Idioma"),
            ["Elige el idioma principal de la aplicación."] = new(
                "Choose the application’s main language.",
                "Choisissez la langue principale de l’application.",
                "Escolha o idioma principal do aplicativo."),
            ["Tipografía"] = new("Font", "Police", "Fonte"),
            ["Selecciona la fuente que te resulte más cómoda."] = new(
                "Choose the font that is most comfortable for you.",
                "Choisissez la police qui vous convient le mieux.",
                "Escolha a fonte mais confortável para você."),
            ["Color principal"] = new("Primary color", "Couleur principale", "Cor principal"),
            ["Cambia el acento visual sin complicaciones."] = new(
                "Change the visual accent easily.",
                "Modifiez facilement la couleur d’accent.",
                "Altere facilmente a cor de destaque."),
            ["Morado"] = new("Purple", "Violet", "Roxo"),
            ["Azul"] = new("Blue", "Bleu", "Azul"),
            ["Verde"] = new("Green", "Vert", "Verde"),
            ["Naranja"] = new("Orange", "Orange", "Laranja"),
            ["Licencia"] = new("License", "Licence", "Licença"),
            ["Activar serial"] = new("Activate serial", "Activer le numéro de série", "Ativar serial"),
            ["Protección de tus datos"] = new("Your data protection", "Protection de vos données", "Proteção dos seus dados"),
            ["Crea una copia verificada de tu perfil, pensum, calificaciones y finanzas personales. GARVERIA también conserva hasta cinco respaldos automáticos semanales."] = new(
                "Create a verified copy of your profile, curriculum, grades, and personal finances. GARVERIA also keeps up to five weekly automatic backups.",
                "Créez une copie vérifiée de votre profil, programme, notes et finances personnelles. GARVERIA conserve aussi jusqu’à cinq sauvegardes automatiques hebdomadaires.",
                "Crie uma cópia verificada do seu perfil, currículo, notas e finanças pessoais. O GARVERIA também mantém até cinco backups automáticos semanais."),
            ["Crear respaldo ahora"] = new("Create backup now", "Créer une sauvegarde maintenant", "Criar backup agora"),
            ["Restaurar respaldo"] = new("Restore backup", "Restaurer une sauvegarde", "Restaurar backup"),
            ["Abrir carpeta de respaldos"] = new("Open backup folder", "Ouvrir le dossier des sauvegardes", "Abrir pasta de backups"),
            ["Diagnóstico de producción"] = new("Production diagnostics", "Diagnostic de production", "Diagnóstico de produção"),
            ["Comprueba la base de datos, el pensum completo, la Ruta Académica, los prerrequisitos, los respaldos y los permisos de almacenamiento."] = new(
                "Checks the database, complete curriculum, Academic Path, prerequisites, backups, and storage permissions.",
                "Vérifie la base de données, le programme complet, le Parcours académique, les prérequis, les sauvegardes et les autorisations de stockage.",
                "Verifica o banco de dados, o currículo completo, a Rota Acadêmica, os pré-requisitos, os backups e as permissões de armazenamento."),
            ["Ejecuta el diagnóstico antes de crear el instalador definitivo."] = new(
                "Run diagnostics before creating the final installer.",
                "Exécutez le diagnostic avant de créer l’installateur final.",
                "Execute o diagnóstico antes de criar o instalador final."),
            ["Ejecutar diagnóstico"] = new("Run diagnostics", "Exécuter le diagnostic", "Executar diagnóstico"),
            ["Opciones técnicas avanzadas"] = new("Advanced technical options", "Options techniques avancées", "Opções técnicas avançadas"),
            ["Conexión de datos"] = new("Data connection", "Connexion aux données", "Conexão de dados"),
            ["Esta sección normalmente no necesita cambios. Úsala solo para diagnóstico o migración de datos."] = new(
                "This section normally does not need changes. Use it only for diagnostics or data migration.",
                "Cette section ne nécessite normalement aucune modification. Utilisez-la uniquement pour le diagnostic ou la migration des données.",
                "Esta seção normalmente não precisa de alterações. Use-a apenas para diagnóstico ou migração de dados."),
            ["Probar conexión"] = new("Test connection", "Tester la connexion", "Testar conexão"),
            ["Guardar conexión"] = new("Save connection", "Enregistrer la connexion", "Salvar conexão"),
            ["Los cambios se aplican al reiniciar GARVERIA."] = new(
                "Changes apply after restarting GARVERIA.",
                "Les modifications s’appliquent après le redémarrage d’GARVERIA.",
                "As alterações são aplicadas após reiniciar o GARVERIA."),

            // Navegación y Tablero personal.
            ["MI ESPACIO"] = new("MY SPACE", "MON ESPACE", "MEU ESPAÇO"),
            ["⌂   Inicio"] = new("⌂   Home", "⌂   Accueil", "⌂   Início"),
            ["👤   Mi perfil"] = new("👤   My profile", "👤   Mon profil", "👤   Meu perfil"),
            ["🎓   Mi carrera"] = new("🎓   My degree", "🎓   Mon cursus", "🎓   Meu curso"),
            ["🗓   Mis semestres"] = new("🗓   My semesters", "🗓   Mes semestres", "🗓   Meus semestres"),
            ["📘   Mis calificaciones"] = new("📘   My grades", "📘   Mes notes", "📘   Minhas notas"),
            ["💳   Mis finanzas"] = new("💳   My finances", "💳   Mes finances", "💳   Minhas finanças"),
            ["📄   Mis documentos"] = new("📄   My documents", "📄   Mes documents", "📄   Meus documentos"),
            ["⚙   Ajustes"] = new("⚙   Settings", "⚙   Paramètres", "⚙   Configurações"),
            ["Modo personal"] = new("Personal mode", "Mode personnel", "Modo pessoal"),
            ["Operativo"] = new("Operational", "Opérationnel", "Operacional"),
            ["Datos protegidos"] = new("Protected data", "Données protégées", "Dados protegidos"),
            ["Organizador universitario personal"] = new(
                "Personal university organizer",
                "Organisateur universitaire personnel",
                "Organizador universitário pessoal"),
            ["Inicio"] = new("Home", "Accueil", "Início"),
            ["Bienvenido"] = new("Welcome", "Bienvenue", "Bem-vindo"),
            ["Hola"] = new("Hello", "Bonjour", "Olá"),
            ["Tu vida universitaria, clara y organizada."] = new(
                "Your university life, clear and organized.",
                "Votre vie universitaire, claire et organisée.",
                "Sua vida universitária, clara e organizada."),
            ["Comienza por tu perfil"] = new("Start with your profile", "Commencez par votre profil", "Comece pelo seu perfil"),
            ["Completa tu perfil"] = new("Complete your profile", "Complétez votre profil", "Complete seu perfil"),
            ["Completar mi perfil"] = new("Complete my profile", "Compléter mon profil", "Completar meu perfil"),
            ["Tu próximo paso académico"] = new("Your next academic step", "Votre prochaine étape académique", "Seu próximo passo acadêmico"),
            ["Tu próximo paso"] = new("Your next step", "Votre prochaine étape", "Seu próximo passo"),
            ["Ver mi ruta"] = new("View my path", "Voir mon parcours", "Ver minha rota"),
            ["Semestre actual"] = new("Current semester", "Semestre actuel", "Semestre atual"),
            ["Sin semestre activo"] = new("No active semester", "Aucun semestre actif", "Nenhum semestre ativo"),
            ["Materias actuales"] = new("Current subjects", "Matières actuelles", "Disciplinas atuais"),
            ["Créditos aprobados"] = new("Approved credits", "Crédits validés", "Créditos aprovados"),
            ["Balance pendiente"] = new("Pending balance", "Solde impayé", "Saldo pendente"),
            ["Próximo compromiso"] = new("Next commitment", "Prochain engagement", "Próximo compromisso"),
            ["Sin compromisos próximos"] = new("No upcoming commitments", "Aucun engagement à venir", "Nenhum compromisso próximo"),
            ["Actualizar"] = new("Refresh", "Actualiser", "Atualizar"),
            ["Mi perfil"] = new("My profile", "Mon profil", "Meu perfil"),
            ["Tu información universitaria principal. GARVERIA usa un solo perfil personal."] = new(
                "Your main university information. GARVERIA uses a single personal profile.",
                "Vos principales informations universitaires. GARVERIA utilise un seul profil personnel.",
                "Suas principais informações universitárias. O GARVERIA usa um único perfil pessoal."),
            ["Registra tu matrícula, carrera y datos básicos para personalizar todo GARVERIA."] = new(
                "Enter your student ID, degree, and basic information to personalize GARVERIA.",
                "Saisissez votre matricule, cursus et informations de base pour personnaliser GARVERIA.",
                "Informe sua matrícula, curso e dados básicos para personalizar o GARVERIA."),
            ["Un perfil, toda tu información"] = new(
                "One profile, all your information",
                "Un profil, toutes vos informations",
                "Um perfil, todas as suas informações"),
            ["Tu carrera, semestres, calificaciones, pagos y documentos se conectan automáticamente con este perfil. No necesitas administrar listas de estudiantes ni usuarios institucionales."] = new(
                "Your degree, semesters, grades, payments, and documents connect automatically to this profile. You do not need to manage student lists or institutional users.",
                "Votre cursus, vos semestres, notes, paiements et documents sont automatiquement reliés à ce profil. Vous n’avez pas à gérer de listes d’étudiants ni d’utilisateurs institutionnels.",
                "Seu curso, semestres, notas, pagamentos e documentos se conectam automaticamente a este perfil. Você não precisa gerenciar listas de alunos nem usuários institucionais."),
            ["Nombres"] = new("First names", "Prénoms", "Nomes"),
            ["Apellidos"] = new("Last names", "Noms", "Sobrenomes"),
            ["Nombre completo"] = new("Full name", "Nom complet", "Nome completo"),
            ["Matrícula"] = new("Student ID", "Matricule", "Matrícula"),
            ["Documento"] = new("ID document", "Document d’identité", "Documento"),
            ["Teléfono"] = new("Phone", "Téléphone", "Telefone"),
            ["Correo electrónico"] = new("Email", "E-mail", "E-mail"),
            ["Carrera"] = new("Degree", "Cursus", "Curso"),
            ["Fecha de ingreso"] = new("Admission date", "Date d’admission", "Data de ingresso"),
            ["Índice actual"] = new("Current GPA", "Moyenne actuelle", "Índice atual"),
            ["Escala 0.00 – 4.00"] = new("Scale 0.00–4.00", "Échelle 0,00–4,00", "Escala 0,00–4,00"),
            ["Tus cambios se guardan en tu perfil personal."] = new(
                "Your changes are saved to your personal profile.",
                "Vos modifications sont enregistrées dans votre profil personnel.",
                "Suas alterações são salvas no seu perfil pessoal."),
            ["Guardar mi perfil"] = new("Save my profile", "Enregistrer mon profil", "Salvar meu perfil"),
            ["Mi ruta académica"] = new("My academic path", "Mon parcours académique", "Minha rota acadêmica"),
            ["Tu pensum, progreso y próximas materias en un solo lugar"] = new(
                "Your curriculum, progress, and next subjects in one place",
                "Votre programme, progression et prochaines matières au même endroit",
                "Seu currículo, progresso e próximas disciplinas em um só lugar"),
            ["Consulta qué aprobaste, qué puedes cursar y qué está bloqueado por prerrequisitos."] = new(
                "See what you passed, what you can take, and what is blocked by prerequisites.",
                "Consultez ce que vous avez validé, ce que vous pouvez suivre et ce qui est bloqué par des prérequis.",
                "Veja o que você aprovou, o que pode cursar e o que está bloqueado por pré-requisitos."),
            ["Carga tu pensum completo"] = new(
                "Load your complete curriculum",
                "Chargez votre programme complet",
                "Carregue seu currículo completo"),
            ["Cargar o editar pensum"] = new("Load or edit curriculum", "Charger ou modifier le programme", "Carregar ou editar currículo"),
            ["Abrir pensum"] = new("Open curriculum", "Ouvrir le programme", "Abrir currículo"),
            ["Abrir mi carrera"] = new("Open my degree", "Ouvrir mon cursus", "Abrir meu curso"),
            ["Registrar materias"] = new("Register subjects", "Enregistrer les matières", "Registrar disciplinas"),
            ["Editar materias"] = new("Edit subjects", "Modifier les matières", "Editar disciplinas"),
            ["Plan completo de la carrera"] = new(
                "Complete degree plan",
                "Programme complet du cursus",
                "Plano completo do curso"),
            ["Progreso de carrera"] = new("Degree progress", "Progression du cursus", "Progresso do curso"),
            ["Créditos pendientes"] = new("Pending credits", "Crédits restants", "Créditos pendentes"),
            ["Materias"] = new("Subjects", "Matières", "Disciplinas"),
            ["Materia"] = new("Subject", "Matière", "Disciplina"),
            ["Código"] = new("Code", "Code", "Código"),
            ["Créditos"] = new("Credits", "Crédits", "Créditos"),
            ["Sem."] = new("Sem.", "Sem.", "Sem."),
            ["Prerrequisitos"] = new("Prerequisites", "Prérequis", "Pré-requisitos"),
            ["Estado"] = new("Status", "État", "Status"),
            ["Buscar código o materia"] = new("Search code or subject", "Rechercher un code ou une matière", "Buscar código ou disciplina"),
            ["Disponibles ahora"] = new("Available now", "Disponibles maintenant", "Disponíveis agora"),
            ["Bloqueadas"] = new("Blocked", "Bloquées", "Bloqueadas"),
            ["Pendientes"] = new("Pending", "En attente", "Pendentes"),
            ["Planificador del próximo semestre"] = new(
                "Next semester planner",
                "Planificateur du prochain semestre",
                "Planejador do próximo semestre"),
            ["Próximo semestre recomendado"] = new(
                "Recommended next semester",
                "Prochain semestre recommandé",
                "Próximo semestre recomendado"),
            ["Máx. créditos"] = new("Max. credits", "Crédits max.", "Máx. créditos"),
            ["Máx. materias"] = new("Max. subjects", "Matières max.", "Máx. disciplinas"),
            ["Recalcular plan"] = new("Recalculate plan", "Recalculer le plan", "Recalcular plano"),
            ["Cómo decide GARVERIA"] = new(
                "How GARVERIA decides",
                "Comment GARVERIA décide",
                "Como o GARVERIA decide"),
            ["El plan prioriza materias repetidas, prerrequisitos cumplidos y asignaturas que desbloquean otras."] = new(
                "The plan prioritizes repeated subjects, completed prerequisites, and subjects that unlock others.",
                "Le plan donne la priorité aux matières à reprendre, aux prérequis remplis et aux matières qui en débloquent d’autres.",
                "O plano prioriza disciplinas a repetir, pré-requisitos concluídos e disciplinas que desbloqueiam outras."),
            ["• Primero, materias que debes repetir."] = new(
                "• First, subjects you need to repeat.",
                "• D’abord, les matières à reprendre.",
                "• Primeiro, disciplinas que você precisa repetir."),
            ["• Luego, materias con prerrequisitos aprobados."] = new(
                "• Then, subjects with completed prerequisites.",
                "• Ensuite, les matières dont les prérequis sont validés.",
                "• Depois, disciplinas com pré-requisitos aprovados."),
            ["• Da prioridad a las que desbloquean más asignaturas."] = new(
                "• Prioritize those that unlock more subjects.",
                "• Priorité à celles qui débloquent le plus de matières.",
                "• Prioriza as que desbloqueiam mais disciplinas."),
            ["• Nunca excede el límite de créditos elegido."] = new(
                "• Never exceeds the selected credit limit.",
                "• Ne dépasse jamais la limite de crédits choisie.",
                "• Nunca excede o limite de créditos escolhido."),
            ["Mis semestres"] = new("My semesters", "Mes semestres", "Meus semestres"),
            ["Organiza cada período y las materias que estás cursando."] = new(
                "Organize each term and the subjects you are taking.",
                "Organisez chaque période et les matières que vous suivez.",
                "Organize cada período e as disciplinas que está cursando."),
            ["Mi semestre actual"] = new("My current semester", "Mon semestre actuel", "Meu semestre atual"),
            ["Materias del semestre actual"] = new("Current semester subjects", "Matières du semestre actuel", "Disciplinas do semestre atual"),
            ["Historial de semestres"] = new("Semester history", "Historique des semestres", "Histórico de semestres"),
            ["Organizar períodos"] = new("Manage terms", "Organiser les périodes", "Organizar períodos"),
            ["Ver semestres"] = new("View semesters", "Voir les semestres", "Ver semestres"),
            ["Mis calificaciones"] = new("My grades", "Mes notes", "Minhas notas"),
            ["Notas, índice y progreso académico personal."] = new(
                "Grades, GPA, and personal academic progress.",
                "Notes, moyenne et progression académique personnelle.",
                "Notas, índice e progresso acadêmico pessoal."),
            ["Todas tus materias, intentos y resultados en orden cronológico."] = new(
                "All your subjects, attempts, and results in chronological order.",
                "Toutes vos matières, tentatives et résultats dans l’ordre chronologique.",
                "Todas as suas disciplinas, tentativas e resultados em ordem cronológica."),
            ["Índice acumulado"] = new("Cumulative GPA", "Moyenne cumulative", "Índice acumulado"),
            ["Progreso"] = new("Progress", "Progression", "Progresso"),
            ["Historial de materias"] = new("Subject history", "Historique des matières", "Histórico de disciplinas"),
            ["Intento"] = new("Attempt", "Tentative", "Tentativa"),
            ["Nota"] = new("Grade", "Note", "Nota"),
            ["Literal"] = new("Letter grade", "Mention", "Conceito"),
            ["Registrar o corregir nota"] = new(
                "Enter or correct grade",
                "Saisir ou corriger une note",
                "Registrar ou corrigir nota"),
            ["Récord académico"] = new("Academic transcript", "Relevé de notes", "Histórico acadêmico"),
            ["Mis finanzas"] = new("My finances", "Mes finances", "Minhas finanças"),
            ["Pagos, becas y financiamientos personales en una sola vista."] = new(
                "Payments, scholarships, and personal financing in one place.",
                "Paiements, bourses et financements personnels au même endroit.",
                "Pagamentos, bolsas e financiamentos pessoais em uma só tela."),
            ["Resume cargos, pagos, beneficios, financiamientos y balance pendiente."] = new(
                "Summarizes charges, payments, benefits, financing, and pending balance.",
                "Résume les frais, paiements, avantages, financements et le solde impayé.",
                "Resume cobranças, pagamentos, benefícios, financiamentos e saldo pendente."),
            ["Total registrado"] = new("Total recorded", "Total enregistré", "Total registrado"),
            ["Total pagado"] = new("Total paid", "Total payé", "Total pago"),
            ["Becas y descuentos"] = new("Scholarships and discounts", "Bourses et réductions", "Bolsas e descontos"),
            ["Financiamiento"] = new("Financing", "Financement", "Financiamento"),
            ["Monto próximo"] = new("Next amount", "Prochain montant", "Próximo valor"),
            ["Movimientos recientes"] = new("Recent transactions", "Mouvements récents", "Movimentos recentes"),
            ["Cargo"] = new("Charge", "Frais", "Cobrança"),
            ["Abono"] = new("Payment", "Versement", "Pagamento"),
            ["Becas"] = new("Scholarships", "Bourses", "Bolsas"),
            ["Registrar pago"] = new("Record payment", "Enregistrer un paiement", "Registrar pagamento"),
            ["Ver mis finanzas"] = new("View my finances", "Voir mes finances", "Ver minhas finanças"),
            ["Mis documentos"] = new("My documents", "Mes documents", "Meus documentos"),
            ["Documentos para tu archivo personal"] = new(
                "Documents for your personal records",
                "Documents pour vos archives personnelles",
                "Documentos para seu arquivo pessoal"),
            ["Genera copias personales de tu información académica y financiera."] = new(
                "Generate personal copies of your academic and financial information.",
                "Générez des copies personnelles de vos informations académiques et financières.",
                "Gere cópias pessoais das suas informações acadêmicas e financeiras."),
            ["Incluye materias, notas, créditos, índice acumulado y progreso de carrera."] = new(
                "Includes subjects, grades, credits, cumulative GPA, and degree progress.",
                "Comprend les matières, notes, crédits, moyenne cumulative et progression du cursus.",
                "Inclui disciplinas, notas, créditos, índice acumulado e progresso do curso."),
            ["Generar PDF académico"] = new("Generate academic PDF", "Générer le PDF académique", "Gerar PDF acadêmico"),
            ["Estado de cuenta personal"] = new(
                "Personal account statement",
                "Relevé de compte personnel",
                "Extrato pessoal"),
            ["Cargos, pagos y beneficios de tu cuenta universitaria."] = new(
                "Charges, payments, and benefits in your university account.",
                "Frais, paiements et avantages de votre compte universitaire.",
                "Cobranças, pagamentos e benefícios da sua conta universitária."),
            ["Generar PDF financiero"] = new("Generate financial PDF", "Générer le PDF financier", "Gerar PDF financeiro"),
            ["Los archivos se guardan donde tú elijas y no alteran tus datos."] = new(
                "Files are saved where you choose and do not alter your data.",
                "Les fichiers sont enregistrés à l’emplacement de votre choix et ne modifient pas vos données.",
                "Os arquivos são salvos onde você escolher e não alteram seus dados."),

            ["GARVERIA - Inicio de sesión"] = new("GARVERIA - Sign in", "GARVERIA - Connexion", "GARVERIA - Entrar"),
            ["Ingresa tus credenciales para continuar"] = new(
                "Enter your credentials to continue",
                "Saisissez vos identifiants pour continuer",
                "Digite suas credenciais para continuar"),
            ["Usuario"] = new("User", "Utilisateur", "Usuário"),
            ["Contraseña"] = new("Password", "Mot de passe", "Senha"),
            ["Entrar al sistema"] = new("Sign in", "Se connecter", "Entrar"),
            ["Administración clara, moderna y segura"] = new(
                "Clear, modern, and secure organization",
                "Organisation claire, moderne et sécurisée",
                "Organização clara, moderna e segura"),
            ["Estudiantes, pensum, inscripciones, facturación, pagos y control académico desde una sola plataforma."] = new(
                "Students, curriculum, enrollment, billing, payments, and academic tracking in one platform.",
                "Étudiants, programme, inscriptions, facturation, paiements et suivi académique sur une seule plateforme.",
                "Alunos, currículo, matrículas, faturamento, pagamentos e controle acadêmico em uma única plataforma."),
            ["GARVERIA - Activación"] = new("GARVERIA - Activation", "GARVERIA - Activation", "GARVERIA - Ativação"),
            ["Activación de licencia"] = new("License activation", "Activation de licence", "Ativação de licença"),
            ["GARVERIA necesita una licencia válida para continuar. Copia el código del equipo y utiliza un serial UNC generado por Vantora Keysmith."] = new(
                "GARVERIA requires a valid license to continue. Copy the machine code and use a UNC serial generated by Vantora Keysmith.",
                "GARVERIA nécessite une licence valide pour continuer. Copiez le code de la machine et utilisez un numéro de série UNC généré par Vantora Keysmith.",
                "O GARVERIA precisa de uma licença válida para continuar. Copie o código da máquina e use um serial UNC gerado pelo Vantora Keysmith."),
            ["Código de equipo"] = new("Machine code", "Code de la machine", "Código da máquina"),
            ["Copiar"] = new("Copy", "Copier", "Copiar"),
            ["Serial generado"] = new("Generated serial", "Numéro de série généré", "Serial gerado"),
            ["Activar licencia"] = new("Activate license", "Activer la licence", "Ativar licença"),
            ["Compatible con contratos V5 HMAC y V6 ECDSA: D7, T10, P1, P2 y personalizada."] = new(
                "Compatible with V5 HMAC and V6 ECDSA contracts: D7, T10, P1, P2, and custom.",
                "Compatible avec les contrats V5 HMAC et V6 ECDSA : D7, T10, P1, P2 et personnalisé.",
                "Compatível com contratos V5 HMAC e V6 ECDSA: D7, T10, P1, P2 e personalizada."),
            ["GARVERIA - Configuración inicial"] = new(
                "GARVERIA - Initial setup",
                "GARVERIA - Configuration initiale",
                "GARVERIA - Configuração inicial"),
            ["Configuración inicial"] = new("Initial setup", "Configuration initiale", "Configuração inicial"),
            ["Crea la cuenta administradora principal de GARVERIA. No se utilizarán credenciales predeterminadas."] = new(
                "Create the main GARVERIA administrator account. No default credentials will be used.",
                "Créez le compte administrateur principal d’GARVERIA. Aucun identifiant par défaut ne sera utilisé.",
                "Crie a conta administradora principal do GARVERIA. Nenhuma credencial padrão será usada."),
            ["Nombre de usuario"] = new("Username", "Nom d’utilisateur", "Nome de usuário"),
            ["Confirmar contraseña"] = new("Confirm password", "Confirmer le mot de passe", "Confirmar senha"),
            ["Mínimo 10 caracteres, combinando letras y números."] = new(
                "At least 10 characters, combining letters and numbers.",
                "Au moins 10 caractères, avec des lettres et des chiffres.",
                "No mínimo 10 caracteres, combinando letras e números."),
            ["Crear administrador y continuar"] = new(
                "Create administrator and continue",
                "Créer l’administrateur et continuer",
                "Criar administrador e continuar"),
            ["GARVERIA - Cambiar contraseña"] = new(
                "GARVERIA - Change password",
                "GARVERIA - Changer le mot de passe",
                "GARVERIA - Alterar senha"),
            ["Cambio obligatorio de contraseña"] = new(
                "Password change required",
                "Changement de mot de passe requis",
                "Alteração de senha obrigatória"),
            ["La cuenta todavía utiliza la contraseña temporal heredada. Debes reemplazarla antes de entrar."] = new(
                "The account still uses the inherited temporary password. You must replace it before signing in.",
                "Le compte utilise encore le mot de passe temporaire hérité. Vous devez le remplacer avant de vous connecter.",
                "A conta ainda usa a senha temporária herdada. Você deve substituí-la antes de entrar."),
            ["Nueva contraseña"] = new("New password", "Nouveau mot de passe", "Nova senha"),
            ["Guardar nueva contraseña"] = new(
                "Save new password",
                "Enregistrer le nouveau mot de passe",
                "Salvar nova senha"),
            ["Aceptar"] = new("OK", "OK", "OK"),
            ["Cancelar"] = new("Cancel", "Annuler", "Cancelar"),
            ["Sí"] = new("Yes", "Oui", "Sim"),
            ["No"] = new("No", "Non", "Não"),
            ["Aviso"] = new("Notice", "Aviso", "Aviso"),
            ["Error"] = new("Error", "Erreur", "Erro"),
            ["Información"] = new("Information", "Information", "Informação"),
            ["Confirmación"] = new("Confirmation", "Confirmation", "Confirmação"),
            ["Selecciona una fecha"] = new("Select a date", "Sélectionnez une date", "Selecione uma data"),
            ["Abrir calendario"] = new("Open calendar", "Ouvrir le calendrier", "Abrir calendário"),
            ["No se pudo completar la operación"] = new(
                "The operation could not be completed",
                "L’opération n’a pas pu être terminée",
                "Não foi possível concluir a operação"),
            ["Revisa esta información"] = new("Review this information", "Vérifiez ces informations", "Revise estas informações"),
            ["Confirma la operación"] = new("Confirm the operation", "Confirmez l’opération", "Confirme a operação"),
            ["Sí, continuar"] = new("Yes, continue", "Oui, continuer", "Sim, continuar"),
            ["Guardar"] = new("Save", "Enregistrer", "Salvar"),
            ["Tema"] = new("Theme", "Thème", "Tema"),
            ["Buscar"] = new("Search", "Rechercher", "Buscar"),

            ["Estudiantes"] = new("Students", "Étudiants", "Alunos"),
            ["Carreras"] = new("Degrees", "Cursus", "Cursos"),
            ["Inscripciones"] = new("Enrollments", "Inscriptions", "Matrículas"),
            ["Pagos"] = new("Payments", "Paiements", "Pagamentos"),
            ["Caja"] = new("Cash desk", "Caisse", "Caixa"),
            ["Reportes"] = new("Reports", "Rapports", "Relatórios"),
            ["Seguridad"] = new("Security", "Sécurité", "Segurança"),
            ["Estudiantes activos"] = new("Active students", "Étudiants actifs", "Alunos ativos"),
            ["Materias inscritas"] = new("Enrolled subjects", "Matières inscrites", "Disciplinas matriculadas"),
            ["Créditos inscritos"] = new("Enrolled credits", "Crédits inscrits", "Créditos matriculados"),
            ["Total cobrado"] = new("Total collected", "Total encaissé", "Total recebido"),
            ["Estudiantes con deuda"] = new("Students with debt", "Étudiants endettés", "Alunos com dívida"),
            ["Pagos del día"] = new("Payments today", "Paiements du jour", "Pagamentos do dia"),
            ["Materia más inscrita"] = new("Most enrolled subject", "Matière la plus suivie", "Disciplina mais matriculada"),
            ["Desbloquea"] = new("Unlocks", "Débloque", "Desbloqueia"),
            ["Gestión académica y financiera universitaria"] = new(
                "Personal academic and financial organization",
                "Organisation académique et financière personnelle",
                "Organização acadêmica e financeira pessoal"),
            ["Organizar"] = new("Manage", "Organiser", "Organizar"),
            ["Por qué"] = new("Why", "Pourquoi", "Por quê"),
            ["Tus compromisos universitarios"] = new(
                "Your university commitments",
                "Vos engagements universitaires",
                "Seus compromissos universitários"),
            ["GARVERIA analizará tu progreso."] = new(
                "GARVERIA will analyze your progress.",
                "GARVERIA analysera votre progression.",
                "O GARVERIA analisará seu progresso."),
            ["GARVERIA analizará tus prerrequisitos."] = new(
                "GARVERIA will analyze your prerequisites.",
                "GARVERIA analysera vos prérequis.",
                "O GARVERIA analisará seus pré-requisitos."),
            ["Índice"] = new("GPA", "Moyenne", "Índice"),
            ["↻ Actualizar"] = new("↻ Refresh", "↻ Actualiser", "↻ Atualizar"),
            ["• Primero, materias que debes repetir.\n• Luego, materias con prerrequisitos aprobados.\n• Da prioridad a las que desbloquean más asignaturas.\n• Nunca excede el límite de créditos elegido."] = new(
                "• First, subjects you need to repeat.\n• Then, subjects with completed prerequisites.\n• Prioritize those that unlock more subjects.\n• Never exceeds the selected credit limit.",
                "• D’abord, les matières à reprendre.\n• Ensuite, les matières dont les prérequis sont validés.\n• Priorité à celles qui débloquent le plus de matières.\n• Ne dépasse jamais la limite de crédits choisie.",
                "• Primeiro, disciplinas que você precisa repetir.\n• Depois, disciplinas com pré-requisitos aprovados.\n• Prioriza as que desbloqueiam mais disciplinas.\n• Nunca excede o limite de créditos escolhido."),
        };

    /// <summary>
    /// Runs the same resolution as T but tells the caller whether the text is known, which
    /// separates a real translation from text passed through unchanged. It returns true for any
    /// KeySources identifier or Phrases key, whatever the current language. In "es" it still
    /// returns true and yields the Spanish text, so "Dashboard" gives "Inicio".
    /// </summary>
    public bool TryTranslate(string? source, out string translated)
    {
        // Seeds the out value with the input, so every false return hands back the original string
        // unchanged. That includes null, which the null-forgiving operator lets through despite
        // the non-nullable out type.
        translated = source!;
        // Null, empty and whitespace-only input is never looked up; for example "   " returns
        // false with translated set to "   ".
        if (string.IsNullOrWhiteSpace(source))
        {
            return false;
        }

        // Resolves an identifier to its Spanish text; any other input is assumed to be Spanish
        // already. For "Reports" the canonical text is "Reportes", while "Reportes" itself passes
        // through unchanged.
        var canonical = KeySources.TryGetValue(source, out var spanish) ? spanish : source;
        // Accepts the input when it is a KeySources identifier or when its canonical Spanish text
        // is a Phrases key. For "Xyz" neither holds, so the method returns false. For "Cash" the
        // first test succeeds, and the later call to T finds the "Caja" entry.
        if (!KeySources.ContainsKey(source) && !Phrases.ContainsKey(canonical))
        {
            // The out value still holds the original input set at the start.
            return false;
        }

        // Delegates to T so the language choice and the fallbacks live in one place. T repeats the
        // KeySources lookup, which gives the same canonical text computed above.
        translated = T(source);
        return true;
    }

    /// <summary>
    /// Returns the display text for an identifier or Spanish string in the current language. It
    /// passes blank input straight back, maps an identifier to Spanish through KeySources, and
    /// returns Spanish when the language is "es". Otherwise it looks the Spanish text up in Phrases
    /// and chooses the matching field. Missing entries fall back to the resolved Spanish, not to
    /// the key: unknown "Inbox" shows as "Inbox", but "Dashboard" in Spanish mode shows as
    /// "Inicio". Example: with "fr", T("Cash") goes from "Caja" to "Caisse".
    /// </summary>
    public string T(string? key)
    {
        // Blank input skips every lookup.
        if (string.IsNullOrWhiteSpace(key))
        {
            // Returns the input as given, so null yields null and whitespace keeps its spaces. The
            // null-forgiving operator only silences the compiler warning for the non-nullable
            // return type.
            return key!;
        }

        // Identifier resolution comes first even in Spanish mode, so T("Settings") yields
        // "Ajustes" rather than the English identifier.
        var spanish = KeySources.TryGetValue(key, out var source)
            ? source
            : key;

        // Spanish needs no Phrases lookup because the Phrases keys already are the Spanish text.
        // This also means Spanish text missing from Phrases still displays correctly in Spanish
        // mode.
        if (CurrentLanguage == "es")
        {
            // Returns the resolved Spanish text, so an identifier never leaks to the screen in
            // Spanish mode.
            return spanish;
        }

        // A Spanish string with no entry is not an error, for example text assembled at runtime or
        // a label whose spacing differs from the key; it is simply shown in Spanish in every
        // language.
        if (!Phrases.TryGetValue(spanish, out var translation))
        {
            // Returns the canonical Spanish text, not the original argument, so an identifier
            // still shows its Spanish wording here.
            return spanish;
        }

        // Picks the field for the normalized code; for example "Guardar" gives "Save" in "en",
        // "Enregistrer" in "fr" and "Salvar" in "pt". Any other code returns the Spanish text.
        return CurrentLanguage switch
        {
            "en" => translation.English,
            "fr" => translation.French,
            "pt" => translation.Portuguese,
            _ => spanish
        };
    }

    /// <summary>
    /// Switches the active language for every later call to T and TryTranslate. Any input is
    /// accepted: it is normalized to one of the four supported codes, stored, and applied to the
    /// process and thread cultures. The culture is applied on every call, even when the language is
    /// unchanged. LanguageChanged is raised last and only on an actual change, so subscribers see
    /// the finished state.
    /// </summary>
    public void SetLanguage(string? languageCode)
    {
        // Null or unsupported codes become "es", so from here on the value is one of the four
        // codes.
        var normalized = NormalizeLanguage(languageCode);
        // The comparison uses the normalized code, so "EN-us" after "en" counts as no change. It
        // must be taken before CurrentLanguage is overwritten on the next line, or it would always
        // report no change.
        var changed = !string.Equals(normalized, CurrentLanguage, StringComparison.Ordinal);

        // Stored before the event so handlers read the new value.
        CurrentLanguage = normalized;
        // Runs on every call, not only on change. A first call with "es" at startup therefore
        // still applies the Spanish culture, even though CurrentLanguage already held "es" and no
        // event is raised.
        ApplyCulture(normalized);

        if (changed)
        {
            // The null-conditional invoke makes having no handlers a no-op. Handlers run
            // synchronously on the calling thread, so an exception in one propagates out of
            // SetLanguage and skips any later handlers. By then the language and culture have
            // already changed.
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Reduces any language code or culture name to one of "es", "en", "fr" or "pt" by its leading
    /// letters, after trimming and lower-casing. Examples: " fr-CA " becomes "fr", "PT-pt" becomes
    /// "pt", and "de-DE" or "" becomes "es". Matching is by prefix only, so any text beginning with
    /// "en", such as "english", maps to "en".
    /// </summary>
    private static string NormalizeLanguage(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            // Blank input selects Spanish, the same language CurrentLanguage starts with.
            return "es";
        }

        // Invariant lower-casing keeps the result independent of the current culture, which this
        // service itself changes in ApplyCulture.
        var value = languageCode.Trim().ToLowerInvariant();

        // The ordinal prefix checks run in sequence. The three prefixes cannot overlap, so their
        // order does not change the result.
        if (value.StartsWith("en", StringComparison.Ordinal))
        {
            return "en";
        }

        if (value.StartsWith("fr", StringComparison.Ordinal))
        {
            return "fr";
        }

        if (value.StartsWith("pt", StringComparison.Ordinal))
        {
            return "pt";
        }

        // Any code other than English, French or Portuguese ends here as Spanish, including "es"
        // itself and region variants such as "es-MX".
        return "es";
    }

    /// <summary>
    /// Maps each normalized code to a fixed regional culture. It applies that culture both as the
    /// default for threads and to the calling thread. The region matters for formatting: Portuguese
    /// always uses "pt-BR" and Spanish "es-DO", even when the caller asked for "pt-PT" or "es-MX",
    /// because normalization dropped the region.
    /// </summary>
    private static void ApplyCulture(string languageCode)
    {
        // Any value outside the three named codes falls to "es-DO", matching the Spanish default
        // used by NormalizeLanguage.
        var culture = languageCode switch
        {
            "en" => "en-US",
            "fr" => "fr-FR",
            "pt" => "pt-BR",
            _ => "es-DO"
        };

        // GetCultureInfo returns a cached, read-only instance. Repeated language switches
        // therefore reuse the same object, and callers cannot modify its number or date formats.
        var cultureInfo = CultureInfo.GetCultureInfo(culture);
        // Sets the default formatting culture for threads that have not set their own. Work
        // started after the switch then formats numbers and dates for the chosen language.
        CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
        // The UI culture is the one resource lookup uses. Keeping it equal to the formatting
        // culture avoids mixing languages in one view.
        CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
        // Sets the calling thread explicitly, so the change applies immediately there even if that
        // thread's culture was set earlier. It affects dates, numbers and currency from here on,
        // for example the decimal separator differs between "fr-FR" and "en-US".
        CultureInfo.CurrentCulture = cultureInfo;
        // Completes the calling thread's update, so resource-based text resolved after SetLanguage
        // uses the same culture as formatting.
        CultureInfo.CurrentUICulture = cultureInfo;
    }
}
